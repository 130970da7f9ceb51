// Stand-in for ABP's DDD packages (Volo.Abp.Ddd.Domain, Volo.Abp.Data, Volo.Abp.MultiTenancy): entity bases,
// extra properties, repositories and domain services, written from this product's callers.
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Guids;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Volo.Abp.Data
{
    public class ExtraPropertyDictionary : Dictionary<string, object?>
    {
    }

    public interface IHasExtraProperties
    {
        ExtraPropertyDictionary ExtraProperties { get; }
    }

    public static class HasExtraPropertiesExtensions
    {
        public static TSource SetProperty<TSource>(this TSource source, string name, object? value)
            where TSource : IHasExtraProperties
        {
            source.ExtraProperties[name] = value;
            return source;
        }

        public static object? GetProperty(this IHasExtraProperties source, string name) =>
            source.ExtraProperties.TryGetValue(name, out var value) ? value : null;
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }
}

namespace Volo.Abp.Domain.Entities
{
    public interface IEntity<TKey>
    {
        TKey Id { get; }
    }

    public abstract class Entity<TKey> : IEntity<TKey>
    {
        public virtual TKey Id { get; protected set; }
        protected Entity() { }
        protected Entity(TKey id) => Id = id;
    }

    /// <summary>
    /// This class holds only extra properties. ABP's aggregate root also carries a ConcurrencyStamp
    /// and collects local and distributed events for publishing.
    /// </summary>
    public abstract class AggregateRoot<TKey> : Entity<TKey>, IHasExtraProperties
    {
        public virtual ExtraPropertyDictionary ExtraProperties { get; protected set; } = new();
        protected AggregateRoot() { }
        protected AggregateRoot(TKey id) : base(id) { }
    }

    public class EntityNotFoundException : AbpException
    {
        public EntityNotFoundException(Type entityType, object? id)
            : base($"There is no such an entity. Entity type: {entityType.FullName}, id: {id}") { }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    public interface IHasCreationTime
    {
        DateTime CreationTime { get; }
    }

    public interface IMayHaveCreator
    {
        Guid? CreatorId { get; }
    }

    public abstract class CreationAuditedEntity<TKey> : Entity<TKey>, IHasCreationTime, IMayHaveCreator
    {
        public virtual DateTime CreationTime { get; protected set; }
        public virtual Guid? CreatorId { get; protected set; }
        protected CreationAuditedEntity() { }
        protected CreationAuditedEntity(TKey id) : base(id) { }
    }

    public abstract class CreationAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, IHasCreationTime, IMayHaveCreator
    {
        public virtual DateTime CreationTime { get; protected set; }
        public virtual Guid? CreatorId { get; protected set; }
        protected CreationAuditedAggregateRoot() { }
        protected CreationAuditedAggregateRoot(TKey id) : base(id) { }
    }

    /// <summary>
    /// Only IsDeleted is added. ABP's class also has modification and deletion audit fields, and
    /// its DbContext hides rows with IsDeleted set from queries, which the DbContext here does not
    /// do.
    /// </summary>
    public abstract class FullAuditedAggregateRoot<TKey> : CreationAuditedAggregateRoot<TKey>, ISoftDelete
    {
        public virtual bool IsDeleted { get; set; }
        protected FullAuditedAggregateRoot() { }
        protected FullAuditedAggregateRoot(TKey id) : base(id) { }
    }
}

namespace Volo.Abp.Domain.Repositories
{
    public interface IRepository<TEntity> where TEntity : class
    {
        Task<IQueryable<TEntity>> GetQueryableAsync();
        Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);
        Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default);

        Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity,
            Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression,
            CancellationToken cancellationToken = default) where TProperty : class;
    }

    public interface IRepository<TEntity, TKey> : IRepository<TEntity> where TEntity : class, Entities.IEntity<TKey>
    {
        /// <summary>Throws EntityNotFoundException when there is no entity with the id.</summary>
        Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<TEntity?> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default);
        Task<IQueryable<TEntity>> WithDetailsAsync();
    }
}

namespace Volo.Abp.Domain.Services
{
    /// <summary>Base of the domain managers; its services are resolved lazily.</summary>
    public abstract class DomainService : ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected ILogger Logger => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName!);
    }
}

namespace Volo.Abp.Domain
{
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>Registers the framework services that the domain and application layers use.</summary>
    public class AbpDddDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddMemoryCache();
            context.Services.AddHttpContextAccessor();
            context.Services.AddAuthorization();
            context.Services.AddSingleton(typeof(Caching.IDistributedCache<>), typeof(Caching.DistributedCache<>));
        }
    }
}

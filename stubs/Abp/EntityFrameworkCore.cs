// Stand-in for ABP's EF Core integration (Volo.Abp.EntityFrameworkCore): a DbContext base that stamps creation
// audit fields and stores extra properties as JSON, generic repositories over EF Core, and their registration.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Volo.Abp.Data;
using Volo.Abp.Domain;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.Modularity;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Volo.Abp.EntityFrameworkCore
{
    public class AbpDbContextOptions
    {
        public Action<DbContextOptionsBuilder>? Configurer { get; private set; }
        public void Configure(Action<DbContextOptionsBuilder> configurer) => Configurer = configurer;
    }

    public abstract class AbpDbContext<TDbContext> : DbContext where TDbContext : DbContext
    {
        internal IServiceProvider? ServiceProvider { get; set; }

        protected AbpDbContext(DbContextOptions<TDbContext> options) : base(options)
        {
            ChangeTracker.Tracked += (_, e) => StampCreation(e.Entry);
            ChangeTracker.StateChanged += (_, e) => StampCreation(e.Entry);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            var comparer = new ValueComparer<ExtraPropertyDictionary>((a, b) => ToJson(a) == ToJson(b),
                d => ToJson(d).GetHashCode(), d => FromJson(ToJson(d)));
            foreach (var type in modelBuilder.Model.GetEntityTypes()
                         .Where(t => typeof(IHasExtraProperties).IsAssignableFrom(t.ClrType)).ToList())
            {
                modelBuilder.Entity(type.ClrType).Property<ExtraPropertyDictionary>(nameof(IHasExtraProperties.ExtraProperties))
                    .HasConversion(d => ToJson(d), s => FromJson(s), comparer);
            }
        }

        /// <summary>Sets CreationTime and CreatorId of an entity when it is added, unless it has got them already.</summary>
        private void StampCreation(EntityEntry entry)
        {
            if (entry.State != EntityState.Added) return;
            if (entry.Entity is IHasCreationTime { CreationTime.Ticks: 0 })
                entry.Property(nameof(IHasCreationTime.CreationTime)).CurrentValue = ServiceProvider?.GetService<IClock>()?.Now ?? DateTime.Now;
            var userId = ServiceProvider?.GetService<ICurrentUser>()?.Id;
            if (entry.Entity is IMayHaveCreator { CreatorId: null } && userId != null)
                entry.Property(nameof(IMayHaveCreator.CreatorId)).CurrentValue = userId;
        }

        private static string ToJson(ExtraPropertyDictionary? d) => JsonConvert.SerializeObject(d ?? new ExtraPropertyDictionary());
        private static ExtraPropertyDictionary FromJson(string s) => JsonConvert.DeserializeObject<ExtraPropertyDictionary>(s) ?? new();

        internal static TDbContext Create(IServiceProvider sp)
        {
            var builder = new DbContextOptionsBuilder<TDbContext>();
            sp.GetRequiredService<IOptions<AbpDbContextOptions>>().Value.Configurer?.Invoke(builder);
            var context = ActivatorUtilities.CreateInstance<TDbContext>(sp, builder.Options);
            ((AbpDbContext<TDbContext>)(object)context).ServiceProvider = sp;
            return context;
        }
    }

    /// <summary>Registers generic repositories for every entity of the request's DbContext.</summary>
    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpEntityFrameworkCoreModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // Any entity type resolves a generic repository over the scope's DbContext. ABP
            // registers repositories only for entities whose DbContext registration asks for
            // default repositories.
            context.Services.AddTransient(typeof(IRepository<,>), typeof(EfCoreRepository<,>));
            context.Services.AddTransient(typeof(IRepository<>), typeof(EfCoreRepository<>));
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpEfCoreServiceCollectionExtensions
    {
        /// <summary>One context per scope, also served as DbContext to the unit of work and the generic repositories.</summary>
        public static IServiceCollection AddAbpDbContext<TDbContext>(this IServiceCollection services)
            where TDbContext : Volo.Abp.EntityFrameworkCore.AbpDbContext<TDbContext>
        {
            services.AddScoped(Volo.Abp.EntityFrameworkCore.AbpDbContext<TDbContext>.Create);
            services.AddScoped<DbContext>(sp => sp.GetRequiredService<TDbContext>());
            return services;
        }
    }
}

namespace Volo.Abp.Domain.Repositories.EntityFrameworkCore
{
    public class EfCoreRepositoryBase<TDbContext, TEntity> : IRepository<TEntity>
        where TDbContext : DbContext where TEntity : class
    {
        protected TDbContext DbContext { get; }

        public EfCoreRepositoryBase(TDbContext dbContext) => DbContext = dbContext;

        protected Task<TDbContext> GetDbContextAsync() => Task.FromResult(DbContext);
        protected Task<DbSet<TEntity>> GetDbSetAsync() => Task.FromResult(DbContext.Set<TEntity>());

        public Task<IQueryable<TEntity>> GetQueryableAsync() => Task.FromResult<IQueryable<TEntity>>(DbContext.Set<TEntity>());

        public async Task<TEntity> InsertAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            await DbContext.Set<TEntity>().AddAsync(entity, cancellationToken);
            // Without autoSave, the entity reaches the database only when something later calls
            // SaveChangesAsync on this scope's context, for example a unit of work begun here. ABP
            // saves it when the surrounding unit of work completes, and its interceptors complete
            // one after each application service call.
            if (autoSave) await DbContext.SaveChangesAsync(cancellationToken);
            return entity;
        }

        public async Task<TEntity> UpdateAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            if (DbContext.Entry(entity).State == EntityState.Detached) DbContext.Update(entity);
            if (autoSave) await DbContext.SaveChangesAsync(cancellationToken);
            return entity;
        }

        public async Task DeleteAsync(TEntity entity, bool autoSave = false, CancellationToken cancellationToken = default)
        {
            // The row is removed outright, even for ISoftDelete entities. ABP's DbContext turns
            // such a removal into setting IsDeleted and updating the row.
            DbContext.Set<TEntity>().Remove(entity);
            if (autoSave) await DbContext.SaveChangesAsync(cancellationToken);
        }

        public Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity,
            Expression<Func<TEntity, IEnumerable<TProperty>>> propertyExpression,
            CancellationToken cancellationToken = default) where TProperty : class =>
            DbContext.Entry(entity).Collection(propertyExpression).LoadAsync(cancellationToken);
    }

    public class EfCoreRepository<TDbContext, TEntity, TKey> : EfCoreRepositoryBase<TDbContext, TEntity>, IRepository<TEntity, TKey>
        where TDbContext : DbContext where TEntity : class, IEntity<TKey>
    {
        public EfCoreRepository(TDbContext dbContext) : base(dbContext) { }

        /// <summary>Override to include the collections that load with the entity when details are asked for.</summary>
        public virtual IQueryable<TEntity> IncludeDetails(IQueryable<TEntity> queryable) => queryable;

        public Task<IQueryable<TEntity>> WithDetailsAsync() => Task.FromResult(IncludeDetails(DbContext.Set<TEntity>()));

        public async Task<TEntity> GetAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default) =>
            await FindAsync(id, includeDetails, cancellationToken) ?? throw new EntityNotFoundException(typeof(TEntity), id);

        public async Task<TEntity?> FindAsync(TKey id, bool includeDetails = true, CancellationToken cancellationToken = default)
        {
            var query = includeDetails ? IncludeDetails(DbContext.Set<TEntity>()) : DbContext.Set<TEntity>();
            var e = Expression.Parameter(typeof(TEntity));
            var idEquals = Expression.Equal(Expression.Property(e, nameof(IEntity<TKey>.Id)), Expression.Constant(id, typeof(TKey)));
            return await query.FirstOrDefaultAsync(Expression.Lambda<Func<TEntity, bool>>(idEquals, e), cancellationToken);
        }
    }

    /// <summary>The repository that any entity of the registered DbContext gets without a class of its own.</summary>
    public class EfCoreRepository<TEntity, TKey> : EfCoreRepository<DbContext, TEntity, TKey> where TEntity : class, IEntity<TKey>
    {
        public EfCoreRepository(DbContext dbContext) : base(dbContext) { }
    }

    public class EfCoreRepository<TEntity> : EfCoreRepositoryBase<DbContext, TEntity> where TEntity : class
    {
        public EfCoreRepository(DbContext dbContext) : base(dbContext) { }
    }
}

// Stand-in for ABP's application layer (Volo.Abp.Ddd.Application, .Ddd.Application.Contracts, .ObjectMapping,
// .AutoMapper, .BackgroundJobs.Abstractions): service base, DTO bases, the AutoMapper object mapper and modules.
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Authorization;
using Volo.Abp.AutoMapper;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain;
using Volo.Abp.Guids;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.ObjectMapping;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Volo.Abp.Application.Dtos
{
    public class EntityDto<TKey>
    {
        public TKey Id { get; set; }
    }

    public class ListResultDto<T>
    {
        public IReadOnlyList<T> Items { get; set; } = new List<T>();
        public ListResultDto() { }
        public ListResultDto(IReadOnlyList<T> items) => Items = items;
    }

    public class PagedResultDto<T> : ListResultDto<T>
    {
        public long TotalCount { get; set; }
        public PagedResultDto() { }
        public PagedResultDto(long totalCount, IReadOnlyList<T> items) : base(items) => TotalCount = totalCount;
    }

    public class PagedResultRequestDto
    {
        /// <summary>
        /// No upper limit is checked here; ABP's request DTO rejects a MaxResultCount above its
        /// MaxMaxResultCount, which is 1000 by default.
        /// </summary>
        public int MaxResultCount { get; set; } = 10;
        public int SkipCount { get; set; }
    }

    public class PagedAndSortedResultRequestDto : PagedResultRequestDto
    {
        public string? Sorting { get; set; }
    }
}

namespace Volo.Abp.ObjectMapping
{
    public interface IObjectMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
    }

    public interface IObjectMapper<TContext> : IObjectMapper
    {
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperOptions
    {
        public List<Type> Profiles { get; } = new();
        public HashSet<Type> ValidatingProfiles { get; } = new();

        /// <summary>Adds every profile of the module's assembly; validate asserts them when the maps are built.</summary>
        public void AddMaps<TModule>(bool validate = false)
        {
            foreach (var type in typeof(TModule).Assembly.GetTypes()
                         .Where(t => typeof(Profile).IsAssignableFrom(t) && !t.IsAbstract && !Profiles.Contains(t)))
            {
                Profiles.Add(type);
                if (validate) ValidatingProfiles.Add(type);
            }
        }
    }

    public interface IMapperAccessor
    {
        IMapper Mapper { get; }
    }

    /// <summary>Builds one configuration from every added profile, on first use.</summary>
    public class MapperAccessor : IMapperAccessor, ISingletonDependency
    {
        private readonly Lazy<IMapper> _mapper;

        public MapperAccessor(IOptions<AbpAutoMapperOptions> options)
        {
            _mapper = new Lazy<IMapper>(() =>
            {
                var configuration = new MapperConfiguration(c => options.Value.Profiles.ForEach(c.AddProfile));
                foreach (var profile in options.Value.ValidatingProfiles)
                {
                    ((global::AutoMapper.Internal.IGlobalConfiguration)configuration).AssertConfigurationIsValid(profile.FullName!);
                }
                return configuration.CreateMapper();
            });
        }

        public IMapper Mapper => _mapper.Value;
    }

    public class AutoMapperObjectMapper : IObjectMapper
    {
        private readonly IMapperAccessor _mapperAccessor;

        public AutoMapperObjectMapper(IMapperAccessor mapperAccessor) => _mapperAccessor = mapperAccessor;

        public TDestination Map<TSource, TDestination>(TSource source) =>
            source == null ? default! : _mapperAccessor.Mapper.Map<TSource, TDestination>(source);
    }

    public class AutoMapperObjectMapper<TContext> : AutoMapperObjectMapper, IObjectMapper<TContext>
    {
        public AutoMapperObjectMapper(IMapperAccessor mapperAccessor) : base(mapperAccessor) { }
    }

    [DependsOn(typeof(AbpDddDomainModule))]
    public class AbpAutoMapperModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            // Every map goes straight to AutoMapper. ABP's default object mapper first looks for a
            // registered IObjectMapper<TSource, TDestination> and only then falls back to
            // AutoMapper.
            context.Services.AddTransient<IObjectMapper, AutoMapperObjectMapper>();
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class AbpAutoMapperServiceCollectionExtensions
    {
        /// <summary>Lets services whose ObjectMapperContext is TContext resolve a mapper.</summary>
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services) =>
            services.AddTransient<IObjectMapper<TContext>, AutoMapperObjectMapper<TContext>>();
    }
}

namespace Volo.Abp.BackgroundJobs
{
    public class AbpBackgroundJobsAbstractionsModule : AbpModule
    {
    }
}

namespace Volo.Abp.Application
{
    [DependsOn(typeof(AbpDddDomainModule), typeof(AbpAutoMapperModule))]
    public class AbpDddApplicationModule : AbpModule
    {
    }
}

namespace Volo.Abp.Application.Services
{
    public interface IApplicationService
    {
    }

    /// <summary>Base of the application services; its services are resolved lazily.</summary>
    public abstract class ApplicationService : IApplicationService, ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; }
        protected Type? ObjectMapperContext { get; set; }
        /// <summary>
        /// Nothing here reads this value, since L answers every key with itself. In ABP it chooses
        /// the resource that L draws its texts from.
        /// </summary>
        protected Type? LocalizationResource { get; set; }

        protected IObjectMapper ObjectMapper => (IObjectMapper)LazyServiceProvider.LazyGetRequiredService(
            ObjectMapperContext == null ? typeof(IObjectMapper) : typeof(IObjectMapper<>).MakeGenericType(ObjectMapperContext));
        protected ICurrentUser CurrentUser => LazyServiceProvider.LazyGetRequiredService<ICurrentUser>();
        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();
        protected IClock Clock => LazyServiceProvider.LazyGetRequiredService<IClock>();
        protected IGuidGenerator GuidGenerator => LazyServiceProvider.LazyGetRequiredService<IGuidGenerator>();
        protected IUnitOfWorkManager UnitOfWorkManager => LazyServiceProvider.LazyGetRequiredService<IUnitOfWorkManager>();
        protected IAbpAuthorizationService AuthorizationService => LazyServiceProvider.LazyGetRequiredService<IAbpAuthorizationService>();
        protected ILogger Logger => LazyServiceProvider.LazyGetRequiredService<ILoggerFactory>().CreateLogger(GetType().FullName!);

        /// <summary>No texts ship, so each key answers itself, as ABP does for a missing text.</summary>
        protected IStringLocalizer L { get; } = new KeyStringLocalizer();

        private class KeyStringLocalizer : IStringLocalizer
        {
            public LocalizedString this[string name] => new(name, name, true);
            public LocalizedString this[string name, params object[] arguments] => new(name, string.Format(name, arguments), true);
            public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
        }
    }
}

// Stand-in for ABP's infrastructure packages (Volo.Abp.Timing, .Guids, .Security, .MultiTenancy, .Caching, .Uow,
// .EventBus, .Json, .Authorization): the services this product calls, with real in-process behaviour.
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;

namespace Volo.Abp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    public class Clock : IClock, ISingletonDependency
    {
        public DateTime Now => DateTime.Now;
    }
}

namespace Volo.Abp.Guids
{
    public interface IGuidGenerator
    {
        Guid Create();
    }

    public class RandomGuidGenerator : IGuidGenerator, ISingletonDependency
    {
        /// <summary>
        /// Keys are fully random. ABP's default generator is the sequential one, which keeps
        /// database keys roughly in insertion order.
        /// </summary>
        public Guid Create() => Guid.NewGuid();
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface ICurrentTenant
    {
        Guid? Id { get; }
    }

    /// <summary>The host runs without tenants.</summary>
    public class CurrentTenant : ICurrentTenant, ISingletonDependency
    {
        public Guid? Id => null;
    }
}

namespace System.Security.Principal
{
    public static class AbpClaimsIdentityExtensions
    {
        public static Guid? FindUserId(this ClaimsPrincipal principal) =>
            Guid.TryParse(principal?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : null;
    }
}

namespace Volo.Abp.Users
{
    using System.Security.Principal;

    public interface ICurrentUser
    {
        bool IsAuthenticated { get; }
        Guid? Id { get; }
        string? UserName { get; }
        string? Name { get; }
        string? SurName { get; }
    }

    /// <summary>The signed-in user of the current request.</summary>
    public class CurrentUser : ICurrentUser, ITransientDependency
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentUser(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        private ClaimsPrincipal? Principal => _httpContextAccessor.HttpContext?.User;
        public bool IsAuthenticated => Id.HasValue;
        public Guid? Id => Principal?.FindUserId();
        public string? UserName => Principal?.FindFirst(ClaimTypes.Name)?.Value;
        public string? Name => Principal?.FindFirst(ClaimTypes.GivenName)?.Value;
        public string? SurName => Principal?.FindFirst(ClaimTypes.Surname)?.Value;
    }

    public static class CurrentUserExtensions
    {
        public static Guid GetId(this ICurrentUser currentUser) =>
            currentUser.Id ?? throw new AbpAuthorizationException("The user is not signed in.");
    }

    public class UserData
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string? Name { get; set; }
        public string? Surname { get; set; }

        public UserData(Guid id, string userName, string? name = null, string? surname = null)
        {
            Id = id;
            UserName = userName;
            Name = name;
            Surname = surname;
        }
    }
}

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : AbpException
    {
        public AbpAuthorizationException(string? message = null) : base(message) { }
    }

    public interface IAbpAuthorizationService : IAuthorizationService
    {
        ClaimsPrincipal CurrentPrincipal { get; }
    }

    [ExposeServices(typeof(IAbpAuthorizationService))]
    public class AbpAuthorizationService : IAbpAuthorizationService, ITransientDependency
    {
        private readonly IAuthorizationService _authorizationService;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public AbpAuthorizationService(IAuthorizationService authorizationService, IHttpContextAccessor httpContextAccessor)
        {
            _authorizationService = authorizationService;
            _httpContextAccessor = httpContextAccessor;
        }

        public ClaimsPrincipal CurrentPrincipal => _httpContextAccessor.HttpContext?.User ?? new ClaimsPrincipal(new ClaimsIdentity());

        public Task<AuthorizationResult> AuthorizeAsync(ClaimsPrincipal user, object? resource, IEnumerable<IAuthorizationRequirement> requirements) =>
            _authorizationService.AuthorizeAsync(user, resource, requirements);

        public Task<AuthorizationResult> AuthorizeAsync(ClaimsPrincipal user, object? resource, string policyName) =>
            _authorizationService.AuthorizeAsync(user, resource, policyName);
    }
}

namespace Volo.Abp.Authorization.Permissions
{
    public interface IPermissionChecker
    {
        Task<bool> IsGrantedAsync(string name);
        Task<bool> IsGrantedAsync(ClaimsPrincipal? claimsPrincipal, string name);
    }
}

namespace Microsoft.AspNetCore.Authorization
{
    public static class AbpAuthorizationServiceExtensions
    {
        /// <summary>Throws AbpAuthorizationException unless the current user meets the requirement on the resource.</summary>
        public static async Task CheckAsync(this IAbpAuthorizationService authorizationService, object resource,
            IAuthorizationRequirement requirement)
        {
            if (!(await authorizationService.AuthorizeAsync(authorizationService.CurrentPrincipal, resource, requirement)).Succeeded)
            {
                throw new AbpAuthorizationException($"Authorization failed for {requirement}.");
            }
        }
    }
}

namespace Volo.Abp.Caching
{
    public interface IDistributedCache<TCacheItem> where TCacheItem : class
    {
        Task<TCacheItem?> GetAsync(string key);
        Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions? options = null);
        Task<TCacheItem?> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory, Func<DistributedCacheEntryOptions>? optionsFactory = null);
        Task RemoveAsync(string key);
    }

    /// <summary>Keeps the items in process memory, keyed by item type and key, with the given expiry.</summary>
    public class DistributedCache<TCacheItem> : IDistributedCache<TCacheItem> where TCacheItem : class
    {
        private readonly IMemoryCache _memoryCache;

        public DistributedCache(IMemoryCache memoryCache) => _memoryCache = memoryCache;

        private static string Normalize(string key) => typeof(TCacheItem).FullName + ":" + key;

        /// <summary>
        /// The cached object itself is returned, so changing it changes the cached entry. ABP
        /// serializes cache items, so each read gives a new copy.
        /// </summary>
        public Task<TCacheItem?> GetAsync(string key) => Task.FromResult(_memoryCache.Get<TCacheItem>(Normalize(key)));

        public Task SetAsync(string key, TCacheItem value, DistributedCacheEntryOptions? options = null)
        {
            using var entry = _memoryCache.CreateEntry(Normalize(key));
            entry.Value = value;
            // With no options the entry never expires. ABP falls back to its global entry options,
            // a 20-minute sliding expiration.
            entry.AbsoluteExpiration = options?.AbsoluteExpiration;
            entry.AbsoluteExpirationRelativeToNow = options?.AbsoluteExpirationRelativeToNow;
            entry.SlidingExpiration = options?.SlidingExpiration;
            return Task.CompletedTask;
        }

        public async Task<TCacheItem?> GetOrAddAsync(string key, Func<Task<TCacheItem>> factory,
            Func<DistributedCacheEntryOptions>? optionsFactory = null)
        {
            var value = await GetAsync(key);
            if (value != null) return value;
            // Concurrent callers that miss can each run the factory and overwrite one another. ABP
            // locks around the second check and the factory, so only one caller fills the entry.
            value = await factory();
            if (value != null) await SetAsync(key, value, optionsFactory?.Invoke());
            return value;
        }

        public Task RemoveAsync(string key)
        {
            _memoryCache.Remove(Normalize(key));
            return Task.CompletedTask;
        }
    }
}

namespace Volo.Abp.Uow
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
    public class UnitOfWorkAttribute : Attribute
    {
    }

    public interface IUnitOfWork : IDisposable
    {
        Task SaveChangesAsync(CancellationToken cancellationToken = default);
        Task CompleteAsync(CancellationToken cancellationToken = default);
    }

    public interface IUnitOfWorkManager
    {
        IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false);
    }

    /// <summary>Units of work share the request scope's DbContext; saving or completing one saves it.</summary>
    public class UnitOfWorkManager : IUnitOfWorkManager, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;

        public UnitOfWorkManager(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        /// <summary>
        /// Both flags are ignored and no database transaction is opened. ABP can join the current
        /// unit of work or open a transactional one.
        /// </summary>
        public IUnitOfWork Begin(bool requiresNew = false, bool isTransactional = false) => new UnitOfWork(_serviceProvider);

        private class UnitOfWork : IUnitOfWork
        {
            private readonly IServiceProvider _serviceProvider;

            public UnitOfWork(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

            public Task SaveChangesAsync(CancellationToken cancellationToken = default) =>
                _serviceProvider.GetService<DbContext>()?.SaveChangesAsync(cancellationToken) ?? Task.CompletedTask;

            public Task CompleteAsync(CancellationToken cancellationToken = default) => SaveChangesAsync(cancellationToken);

            /// <summary>
            /// Disposing without completing leaves the changes tracked in the scope's DbContext, so
            /// a later save still writes them. ABP discards an unfinished unit of work.
            /// </summary>
            public void Dispose() { }
        }
    }
}

namespace Volo.Abp.EventBus
{
    public interface ILocalEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }

    public interface IDistributedEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }
}

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
    }
}

namespace Volo.Abp.EventBus.Distributed
{
    public interface IDistributedEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete = true) where TEvent : class;
    }
}

namespace Volo.Abp.EventBus
{
    using Volo.Abp.EventBus.Distributed;
    using Volo.Abp.EventBus.Local;

    /// <summary>Both buses in one process: each event is logged and handed at once to every handler registered for it.</summary>
    [ExposeServices(typeof(ILocalEventBus), typeof(IDistributedEventBus))]
    public class InProcessEventBus : ILocalEventBus, IDistributedEventBus, ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<InProcessEventBus> _logger;

        public InProcessEventBus(IServiceProvider serviceProvider, ILogger<InProcessEventBus> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        /// <summary>
        /// onUnitOfWorkComplete is ignored on both buses, so handlers run during the publish call,
        /// before the unit of work saves anything. A handler that throws also fails the publisher.
        /// ABP by default holds such events until the current unit of work completes.
        /// </summary>
        Task ILocalEventBus.PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete) =>
            PublishAsync(eventData, _serviceProvider.GetServices<ILocalEventHandler<TEvent>>().Select(h => (Func<Task>)(() => h.HandleEventAsync(eventData))));

        Task IDistributedEventBus.PublishAsync<TEvent>(TEvent eventData, bool onUnitOfWorkComplete) =>
            PublishAsync(eventData, _serviceProvider.GetServices<IDistributedEventHandler<TEvent>>().Select(h => (Func<Task>)(() => h.HandleEventAsync(eventData))));

        private async Task PublishAsync(object eventData, IEnumerable<Func<Task>> handlers)
        {
            _logger.LogInformation("Event {Event}: {Data}", eventData.GetType().Name, JsonConvert.SerializeObject(eventData));
            foreach (var handle in handlers) await handle();
        }
    }
}

namespace Volo.Abp.Json
{
    public interface IJsonSerializer
    {
        string Serialize(object obj);
        T Deserialize<T>(string jsonString);
    }

    public class NewtonsoftJsonSerializer : IJsonSerializer, ITransientDependency
    {
        public string Serialize(object obj) => JsonConvert.SerializeObject(obj);
        public T Deserialize<T>(string jsonString) => JsonConvert.DeserializeObject<T>(jsonString)!;
    }
}

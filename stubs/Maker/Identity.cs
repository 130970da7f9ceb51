// Stands in for Jalrizo.Shared.Identity (sign-in, permissions) and DataPipeline's users and organization units, over one directory read from configuration.
using System.Security.Claims;
using System.Security.Principal;
using System.Text.Encodings.Web;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Jalrizo.Shared.Identity;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization.Permissions;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Users;

namespace Jalrizo.Shared.Identity
{
    /// <summary>Registers the "Bearer" sign-in stand-in; the host only adds UseAuthentication().</summary>
    public class JalrizoSharedIdentityModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            context.Services.AddHttpContextAccessor();
            context.Services.AddAuthentication(JalrizoBearerHandler.SchemeName)
                .AddScheme<AuthenticationSchemeOptions, JalrizoBearerHandler>(JalrizoBearerHandler.SchemeName, null);
        }
    }

    public class DirectoryUser
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public List<Guid> OrganizationUnitIds { get; set; } = new();
        public List<string> Permissions { get; set; } = new();
    }

    /// <summary>Users (Identity:Users) and organization units (Identity:OrganizationUnits) of the configuration.</summary>
    public class IdentityDirectory : ISingletonDependency
    {
        public IReadOnlyList<DirectoryUser> Users { get; }
        public IReadOnlyList<HdOrganizationUnitWithDetailsDto> OrganizationUnits { get; }
        public IdentityDirectory(IConfiguration configuration)
        {
            Users = configuration.GetSection("Identity:Users").Get<List<DirectoryUser>>() ?? new();
            OrganizationUnits = configuration.GetSection("Identity:OrganizationUnits").Get<List<HdOrganizationUnitWithDetailsDto>>() ?? new();
        }
        public DirectoryUser? FindUser(Guid id) => Users.FirstOrDefault(u => u.Id == id);
        public DirectoryUser? FindUser(string userName) =>
            Users.FirstOrDefault(u => string.Equals(u.UserName, userName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"Authorization: Bearer &lt;user name&gt;" signs in that directory user; an unknown name fails.</summary>
    public class JalrizoBearerHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        public const string SchemeName = "Bearer";
        private readonly IdentityDirectory _directory;
        public JalrizoBearerHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
            UrlEncoder encoder, IdentityDirectory directory) : base(options, logger, encoder) => _directory = directory;

        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            string header = Request.Headers.Authorization;
            if (header == null || !header.StartsWith(SchemeName + " ", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(AuthenticateResult.NoResult());
            var user = _directory.FindUser(header[(SchemeName.Length + 1)..].Trim());
            if (user == null) return Task.FromResult(AuthenticateResult.Fail("Unknown user"));
            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(ClaimTypes.Name, user.UserName),
                new Claim(ClaimTypes.GivenName, user.Name ?? user.UserName)
            }, SchemeName);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
        }
    }

    /// <summary>Grants exactly the permissions that the signed-in user's directory entry lists.</summary>
    public class JalrizoPermissionChecker : IPermissionChecker, ITransientDependency
    {
        private readonly IdentityDirectory _directory;
        private readonly IHttpContextAccessor _httpContextAccessor;
        public JalrizoPermissionChecker(IdentityDirectory directory, IHttpContextAccessor httpContextAccessor)
        {
            _directory = directory;
            _httpContextAccessor = httpContextAccessor;
        }
        public Task<bool> IsGrantedAsync(string name) => IsGrantedAsync(_httpContextAccessor.HttpContext?.User, name);
        public Task<bool> IsGrantedAsync(ClaimsPrincipal? principal, string name)
        {
            var id = principal?.FindUserId();
            return Task.FromResult(id != null && _directory.FindUser(id.Value)?.Permissions.Contains(name) == true);
        }
    }
}

namespace DataPipeline.Application.Contracts.Users
{
    public class HdIdentityUserDto
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
    }

    public interface IHdUserAppService
    {
        Task<List<HdOrganizationUnitWithDetailsDto>> GetOrganizationUnitsAsync(Guid userId);
        Task<UserData?> FindByIdAsync(Guid id);
    }

    public class HdUserAppService : IHdUserAppService, ITransientDependency
    {
        private readonly IdentityDirectory _directory;
        public HdUserAppService(IdentityDirectory directory) => _directory = directory;
        /// <summary>The user's units in the order the directory lists them; unknown user → empty.</summary>
        public Task<List<HdOrganizationUnitWithDetailsDto>> GetOrganizationUnitsAsync(Guid userId) =>
            Task.FromResult((_directory.FindUser(userId)?.OrganizationUnitIds ?? new())
                .Select(id => _directory.OrganizationUnits.FirstOrDefault(o => o.Id == id)).Where(o => o != null).ToList());

        public Task<UserData?> FindByIdAsync(Guid id) => Task.FromResult(_directory.FindUser(id) is { } u
            ? new UserData(u.Id, u.UserName, u.Name, null) : null);
    }
}

namespace DataPipeline.Application.Contracts.OrgaizationUnits
{
    public class HdOrganizationUnitWithDetailsDto
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string DisplayName { get; set; }
        public string FullDisplayName { get; set; }
    }

    public class OrganizationUnitWithDetailsDtoCollectionCacheItem
    {
        public List<HdOrganizationUnitWithDetailsDto> Items { get; set; } = new();
    }

    public class HdGetIdentityUsersInput : PagedResultRequestDto { }

    public interface IHdOrganizationUnitLookupAppService
    {
        Task<ListResultDto<HdOrganizationUnitWithDetailsDto>> GetListAsync(IDistributedCache<OrganizationUnitWithDetailsDtoCollectionCacheItem> cache);
        Task<PagedResultDto<HdIdentityUserDto>> GetMembersAsync(Guid id, HdGetIdentityUsersInput input);
    }

    public class HdOrganizationUnitLookupAppService : IHdOrganizationUnitLookupAppService, ITransientDependency
    {
        private readonly IdentityDirectory _directory;
        public HdOrganizationUnitLookupAppService(IdentityDirectory directory) => _directory = directory;
        /// <summary>All units, kept for ten minutes in the cache the caller hands in.</summary>
        public async Task<ListResultDto<HdOrganizationUnitWithDetailsDto>> GetListAsync(
            IDistributedCache<OrganizationUnitWithDetailsDtoCollectionCacheItem> cache) =>
            new((await cache.GetOrAddAsync("AllOrganizationUnits",
                () => Task.FromResult(new OrganizationUnitWithDetailsDtoCollectionCacheItem { Items = _directory.OrganizationUnits.ToList() }),
                () => new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10) })).Items);

        /// <summary>Direct members of the unit, paged by SkipCount/MaxResultCount.</summary>
        public Task<PagedResultDto<HdIdentityUserDto>> GetMembersAsync(Guid id, HdGetIdentityUsersInput input)
        {
            var members = _directory.Users.Where(u => u.OrganizationUnitIds.Contains(id)).ToList();
            return Task.FromResult(new PagedResultDto<HdIdentityUserDto>(members.Count, members.Skip(input.SkipCount)
                .Take(input.MaxResultCount).Select(u => new HdIdentityUserDto { Id = u.Id, UserName = u.UserName, Name = u.Name }).ToList()));
        }
    }
}

// Stands in for the maker's Jalrinix.AbpExtensions: enumerable helpers, error-code exception, entity-type helper, user mapper and user-name extensions, users module.
using Jalrizo.Shared.Identity;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;
using Volo.Abp.Users;

namespace Jalrinix.AbpExtensions
{
    public static class JalrinixEnumerableExtensions
    {
        /// <summary>Runs the action for every item; a null sequence does nothing.</summary>
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            if (source == null) return;
            foreach (var item in source) action(item);
        }

        /// <summary>Materializes the sequence, asynchronously when its provider supports it (e.g. EF Core queries).</summary>
        public static async Task<List<T>> ToListAsync<T>(this IEnumerable<T> source)
        {
            if (source is not IAsyncEnumerable<T> asyncSource) return source.ToList();
            var list = new List<T>();
            await foreach (var item in asyncSource) list.Add(item);
            return list;
        }
    }
}

namespace Jalrinix.AbpExtensions.ErrorCodes
{
    /// <summary>A business error: a stable code and its message.</summary>
    public class JalrizoErrorCode
    {
        public string Code { get; }
        public string Message { get; }
        public JalrizoErrorCode(string code, string message) { Code = code; Message = message; }
    }

    /// <summary>Surfaces a JalrizoErrorCode as a user-friendly business error with that code and message.</summary>
    public class JalrizoUserFriendlyException : UserFriendlyException
    {
        public JalrizoErrorCode Error { get; }
        public JalrizoUserFriendlyException(JalrizoErrorCode error) : base(error.Message, error.Code) => Error = error;
    }
}

namespace Jalrinix.AbpExtensions.Core.EntityExtensions
{
    public class EntityTypeDto
    {
        public Guid EntityId { get; set; }
        public string EntityTypeName { get; set; }
    }

    public class EntityTypeHelper : ITransientDependency
    {
        /// <summary>Names one entity by type name and id; the type name must not be blank.</summary>
        public EntityTypeDto GetEntityTypeDto(string entityTypeName, Guid entityId) => new()
        {
            EntityId = entityId,
            EntityTypeName = Check.NotNullOrWhiteSpace(entityTypeName, nameof(entityTypeName)).Trim()
        };
    }
}

namespace Jalrinix.AbpExtensions.Users.Mapping
{
    /// <summary>A user as the mapper shows it.</summary>
    public class MappedUser
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public string Name { get; set; }
        public string GetFullName() => string.IsNullOrWhiteSpace(Name) ? UserName : Name;
        public string GetUserDisplay() => $"{GetFullName()}({UserName})";
    }

    public interface IUserMapper
    {
        Task<MappedUser?> MapByIdAsync(Guid id);
        Task<List<MappedUser>> MapByIdsAsync(Guid[] ids);
    }

    /// <summary>Maps user ids to the users of the sign-in directory; unknown ids give null / are left out.</summary>
    public class UserMapper : IUserMapper, ITransientDependency
    {
        private readonly IdentityDirectory _directory;
        public UserMapper(IdentityDirectory directory) => _directory = directory;
        public Task<MappedUser?> MapByIdAsync(Guid id) => Task.FromResult(Map(_directory.FindUser(id)));
        public Task<List<MappedUser>> MapByIdsAsync(Guid[] ids) =>
            Task.FromResult(ids.Distinct().Select(id => Map(_directory.FindUser(id))).Where(u => u != null).ToList());
        private static MappedUser? Map(DirectoryUser? u) =>
            u == null ? null : new MappedUser { Id = u.Id, UserName = u.UserName, Name = u.Name };
    }
}

namespace Jalrinix.AbpExtensions.Users.Extensions
{
    public static class UserFullNameExtensions
    {
        /// <summary>Surname + name, or the user name when both are blank.</summary>
        public static string GetFullName(this ICurrentUser user) => FullName(user.UserName, user.Name, user.SurName);
        public static string GetFullName(this UserData user) => FullName(user.UserName, user.Name, user.Surname);
        private static string FullName(string userName, string name, string surname) =>
            string.IsNullOrWhiteSpace(surname + name) ? userName : surname + name;
    }
}

namespace Jalrinix.AbpExtensions.Users.Application
{
    public class HdAbpExtensionsUsersApplicationModule : AbpModule { }
}

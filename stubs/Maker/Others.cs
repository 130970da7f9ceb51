// Stands in for the maker's Jalrinix.PositionManagement, Jalrinix.WebChat, Jalrinix.Todo, Jalrinix.KnowledgeManagement and Jalrinix.Utility (state in memory).
using System.Collections.Concurrent;
using Jalrinix.PositionManagement.Positions;
using Jalrinix.WebChat.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Jalrinix.PositionManagement.DataControl
{
    public class PositionManagementDataControlAbstractionsModule : AbpModule
    {
        /// <summary>
        /// Every registered class that implements IPositionBusinessProvider is also registered under that
        /// interface, whatever its name (ABP's naming rule alone would skip e.g. "...BusinessesProvider").
        /// </summary>
        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            var types = services.Where(d => !d.IsKeyedService).Select(d => d.ImplementationType)
                .Where(t => t != null && !t.IsAbstract && typeof(IPositionBusinessProvider).IsAssignableFrom(t)).Distinct().ToList();
            foreach (var type in types)
                if (!services.Any(d => !d.IsKeyedService && d.ServiceType == typeof(IPositionBusinessProvider) && d.ImplementationType == type))
                    services.AddTransient(typeof(IPositionBusinessProvider), type);
        }
    }
}

namespace Jalrinix.PositionManagement.Positions
{
    public record PositionBusinessData(string Key, string Name, string Description);

    public class PositionBusinessGroup
    {
        public string Name { get; }
        public List<PositionBusinessData> Data { get; } = new();
        public PositionBusinessGroup(string name) => Name = name;
    }

    public class PositionBusinessContext
    {
        public List<PositionBusinessGroup> Groups { get; } = new();
    }

    public interface IPositionBusinessProvider
    {
        Task CreateAsync(PositionBusinessContext context);
    }

    public interface IPositionBusinessManager
    {
        Task<List<PositionBusinessGroup>> GetGroupsAsync();
    }

    /// <summary>Collects the groups of every position-business provider.</summary>
    public class PositionBusinessManager : IPositionBusinessManager, ITransientDependency
    {
        private readonly IEnumerable<IPositionBusinessProvider> _providers;
        public PositionBusinessManager(IEnumerable<IPositionBusinessProvider> providers) => _providers = providers;
        public async Task<List<PositionBusinessGroup>> GetGroupsAsync()
        {
            var context = new PositionBusinessContext();
            foreach (var provider in _providers.GroupBy(p => p.GetType()).Select(g => g.First()))
                await provider.CreateAsync(context);
            return context.Groups;
        }
    }
}

namespace Jalrinix.WebChat.Users
{
    public class UserListDto
    {
        public List<Guid> UserIds { get; set; } = new();
    }
}

namespace Jalrinix.WebChat.Chat
{
    public class ChatChannel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public HashSet<Guid> Members { get; } = new();
    }

    public interface IChatChannelAppService
    {
        Task<Guid> CreateAsync(string name);
        Task JoinAsync(Guid channelId, UserListDto input);
    }

    /// <summary>Chat channels and their members.</summary>
    public class ChatChannelAppService : IChatChannelAppService, ISingletonDependency
    {
        private readonly ConcurrentDictionary<Guid, ChatChannel> _channels = new();
        private readonly ILogger<ChatChannelAppService> _logger;
        public ChatChannelAppService(ILogger<ChatChannelAppService> logger) => _logger = logger;

        public Task<Guid> CreateAsync(string name)
        {
            var channel = new ChatChannel { Id = Guid.NewGuid(), Name = name };
            _channels[channel.Id] = channel;
            _logger.LogInformation("Chat channel {Id} '{Name}' created", channel.Id, name);
            return Task.FromResult(channel.Id);
        }

        /// <summary>Adds the users to the channel (a channel unknown to this process, e.g. after a restart, is recreated).</summary>
        public Task JoinAsync(Guid channelId, UserListDto input)
        {
            var channel = _channels.GetOrAdd(channelId, id => new ChatChannel { Id = id });
            lock (channel.Members) channel.Members.UnionWith(input.UserIds);
            _logger.LogInformation("Chat channel {Id}: {Users} joined", channelId, string.Join(",", input.UserIds));
            return Task.CompletedTask;
        }
    }
}

namespace Jalrinix.Todo.Items.Dtos
{
    public class CompleteTodoDto
    {
        public Guid Id { get; set; }
        public string OrderCode { get; set; }
        public string Remark { get; set; }
    }
}

namespace Jalrinix.Todo.Items
{
    using Jalrinix.Todo.Items.Dtos;

    public interface ITodoItemAppService
    {
        Task CompleteItemAsync(CompleteTodoDto input);
    }

    /// <summary>Marks to-do items completed, keeping the order code and remark of each.</summary>
    public class TodoItemAppService : ITodoItemAppService, ISingletonDependency
    {
        private readonly ConcurrentDictionary<Guid, CompleteTodoDto> _completed = new();
        private readonly ILogger<TodoItemAppService> _logger;
        public TodoItemAppService(ILogger<TodoItemAppService> logger) => _logger = logger;
        public Task CompleteItemAsync(CompleteTodoDto input)
        {
            _completed[input.Id] = input;
            _logger.LogInformation("To-do {Id} completed for order {Code}: {Remark}", input.Id, input.OrderCode, input.Remark);
            return Task.CompletedTask;
        }
    }

    public interface ITodoItemSourceAppService { }
    public class TodoItemSourceAppService : ITodoItemSourceAppService, ITransientDependency { }
}

namespace Jalrinix.KnowledgeManagement.Admin.Articles
{
    public class ArticleReferenceCreateDto
    {
        public List<Guid> ArticleIds { get; set; } = new();
        public string EntityId { get; set; }
        public string EntityName { get; set; }
        public string EntityTypeName { get; set; }
    }

    public interface IArticleManagementAppService
    {
        Task ReferenceAsync(ArticleReferenceCreateDto input);
    }

    /// <summary>Records which entity references which articles (one reference per article and entity).</summary>
    public class ArticleManagementAppService : IArticleManagementAppService, ISingletonDependency
    {
        private readonly ConcurrentDictionary<(Guid, string, string), string> _references = new();
        private readonly ILogger<ArticleManagementAppService> _logger;
        public ArticleManagementAppService(ILogger<ArticleManagementAppService> logger) => _logger = logger;
        public Task ReferenceAsync(ArticleReferenceCreateDto input)
        {
            foreach (var articleId in input.ArticleIds.Distinct())
                _references[(articleId, input.EntityTypeName, input.EntityId)] = input.EntityName;
            _logger.LogInformation("{Type} {Id} references articles {Ids}", input.EntityTypeName, input.EntityId, string.Join(",", input.ArticleIds));
            return Task.CompletedTask;
        }
    }
}

namespace Jalrinix.KnowledgeManagement.Admin.FaultReviewing
{
    public interface IFaultRecordManagementAppService { }
    public class FaultRecordManagementAppService : IFaultRecordManagementAppService, ITransientDependency { }
}

namespace Jalrinix.Utility.String
{
    public static class StringCreator
    {
        /// <summary>Lower-case hex MD5 of the UTF-8 text.</summary>
        public static string MD5(string text) =>
            Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
    }
}

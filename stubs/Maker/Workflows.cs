// Stands in for the maker's Jalrinix.AbpFlowable (process instances: the workflow engine's stand-in, in memory) and Jalrinix.Basals.Workflows (workflow definitions).
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Jalrinix.AbpFlowable
{
    public class AbpFlowableApplicationModule : AbpModule { }
}

namespace Jalrinix.AbpFlowable.Flowables
{
    /// <summary>The outcome of a finished process instance.</summary>
    public enum ProcessInstanceResult { Complete, Reject, Cancel }
}

namespace Jalrinix.AbpFlowable.BusinessTypes.Options
{
    public class BusinessTypeOptions { }
}

namespace Jalrinix.AbpFlowable.ProcessInstances
{
    public record ProcessInstance(string Id, string ProcessDefinitionKey, string BusinessKey, Dictionary<string, object> Variables, DateTime StartTime);

    public interface IProcessInstanceAppService
    {
        Task<string> StartAsync(string processDefinitionKey, string businessKey, IDictionary<string, object> variables = null);
    }

    /// <summary>Starts process instances: records each one and returns its new id.</summary>
    public class ProcessInstanceAppService : IProcessInstanceAppService, ISingletonDependency
    {
        private readonly ConcurrentDictionary<string, ProcessInstance> _instances = new();
        private readonly ILogger<ProcessInstanceAppService> _logger;
        public ProcessInstanceAppService(ILogger<ProcessInstanceAppService> logger) => _logger = logger;

        public Task<string> StartAsync(string processDefinitionKey, string businessKey, IDictionary<string, object> variables = null)
        {
            Check.NotNullOrWhiteSpace(processDefinitionKey, nameof(processDefinitionKey));
            var instance = new ProcessInstance(Guid.NewGuid().ToString("N"), processDefinitionKey, businessKey,
                new(variables ?? new Dictionary<string, object>()), DateTime.Now);
            _instances[instance.Id] = instance;
            _logger.LogInformation("Process instance {Id} of {Key} started for {BusinessKey}", instance.Id, processDefinitionKey, businessKey);
            return Task.FromResult(instance.Id);
        }
    }
}

namespace Jalrinix.Basals.Workflows
{
    public class BasalsWorkflowsModule : AbpModule { }

    public class WorkflowDefinition
    {
        public string BusinessKey { get; set; }
        public string BusinessName { get; set; }
        public bool IsEnabled { get; set; }
        public List<WorkflowDefinition> Children { get; } = new();
        /// <summary>Adds a child definition and returns it.</summary>
        public WorkflowDefinition Define(WorkflowDefinition child) { Children.Add(child); return child; }
    }

    public class WorkflowDefinitionGroup
    {
        public string Name { get; }
        public string DisplayName { get; }
        public List<WorkflowDefinition> Definitions { get; } = new();
        public WorkflowDefinitionGroup(string name, string displayName) { Name = name; DisplayName = displayName; }
        public WorkflowDefinition Define(WorkflowDefinition definition) { Definitions.Add(definition); return definition; }
    }

    public class WorkflowDefinitionContext
    {
        public List<WorkflowDefinitionGroup> Groups { get; } = new();
        /// <summary>The group of that name, created on first use.</summary>
        public WorkflowDefinitionGroup GetOrAdd(string name, string displayName)
        {
            var group = Groups.FirstOrDefault(g => g.Name == name);
            if (group == null) Groups.Add(group = new WorkflowDefinitionGroup(name, displayName));
            return group;
        }
    }

    public interface IWorkflowDefinitionProvider
    {
        void Define(WorkflowDefinitionContext context);
    }

    public interface IWorkflowDefinitionManager
    {
        Task<bool> IsEnabledAsync(string businessKey);
    }

    public class WorkflowDefinitionManager : IWorkflowDefinitionManager, ITransientDependency
    {
        private readonly IEnumerable<IWorkflowDefinitionProvider> _providers;
        private readonly IConfiguration _configuration;
        public WorkflowDefinitionManager(IEnumerable<IWorkflowDefinitionProvider> providers, IConfiguration configuration)
        {
            _providers = providers;
            _configuration = configuration;
        }

        /// <summary>Setting Workflows:&lt;key&gt; (bool) if present, else the definition's IsEnabled found at any depth; unknown key → false.</summary>
        public Task<bool> IsEnabledAsync(string businessKey)
        {
            var definition = Find(businessKey);
            if (definition == null) return Task.FromResult(false);
            return Task.FromResult(bool.TryParse(_configuration[$"Workflows:{businessKey}"], out var configured)
                ? configured : definition.IsEnabled);
        }

        private WorkflowDefinition? Find(string businessKey)
        {
            var context = new WorkflowDefinitionContext();
            foreach (var provider in _providers) provider.Define(context);
            var pending = new Stack<WorkflowDefinition>(context.Groups.SelectMany(g => g.Definitions));
            while (pending.Count > 0)
            {
                var definition = pending.Pop();
                if (definition.BusinessKey == businessKey) return definition;
                foreach (var child in definition.Children) pending.Push(child);
            }
            return null;
        }
    }
}

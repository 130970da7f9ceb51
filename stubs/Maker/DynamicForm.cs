// Stands in for the maker's Jalrinix.DynamicForm: forms and tags (rows of the shared database), Form→FormDto map, form instances and form data (in memory).
using System.Collections.Concurrent;
using AutoMapper;
using Jalrinix.DynamicForm.Forms;
using Jalrinix.DynamicForm.FormInstances;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Volo.Abp.AutoMapper;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;

namespace Jalrinix.DynamicForm
{
    public class DynamicFormApplicationModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context) =>
            Configure<AbpAutoMapperOptions>(o => o.AddMaps<DynamicFormApplicationModule>());
    }
}

namespace Jalrinix.DynamicForm.Forms
{
    public class Form : AggregateRoot<Guid>
    {
        public string Name { get; set; }
        public Guid? CategoryId { get; set; }
        public bool IsEnabled { get; set; } = true;
        public List<FormTag> Tags { get; set; } = new();
        protected Form() { }
        public Form(Guid id, string name, Guid? categoryId = null, bool isEnabled = true) : base(id)
        {
            Name = name;
            CategoryId = categoryId;
            IsEnabled = isEnabled;
        }
    }

    /// <summary>Links a form to a tag; keyed by both ids.</summary>
    [PrimaryKey(nameof(FormId), nameof(TagId))]
    public class FormTag
    {
        public Guid FormId { get; set; }
        public Guid TagId { get; set; }
    }

    public class FormDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsDefault { get; set; }
        public List<string> Tags { get; set; } = new();
    }

    public class DynamicFormAutoMapperProfile : Profile
    {
        public DynamicFormAutoMapperProfile() => CreateMap<Form, FormDto>()
            .ForMember(d => d.IsDefault, o => o.Ignore())
            .ForMember(d => d.Tags, o => o.Ignore());
    }
}

namespace Jalrinix.DynamicForm.Tags
{
    public class Tag : Entity<Guid>
    {
        public string Text { get; set; }
        protected Tag() { }
        public Tag(Guid id, string text) : base(id) => Text = text;
    }

    public interface ITagManager
    {
        Task<Tag> GetAsync(Guid id);
    }

    public class TagManager : ITagManager, ITransientDependency
    {
        private readonly IRepository<Tag, Guid> _repository;
        public TagManager(IRepository<Tag, Guid> repository) => _repository = repository;
        /// <summary>The tag row; a missing one throws EntityNotFoundException.</summary>
        public Task<Tag> GetAsync(Guid id) => _repository.GetAsync(id);
    }
}

namespace Jalrinix.DynamicForm.FormInstances
{
    public class CreateFormInstanceDto
    {
        public Guid FormId { get; set; }
        public Guid BusinessId { get; set; }
        public string BusinessType { get; set; }
    }

    public class FormInstanceDto : CreateFormInstanceDto
    {
        public Guid Id { get; set; }
    }

    public interface IFormInstanceAppService
    {
        Task<FormInstanceDto> CreateAsync(CreateFormInstanceDto input);
    }

    /// <summary>Form instances and their data, kept in process memory.</summary>
    public class DynamicFormStore : ISingletonDependency
    {
        public ConcurrentDictionary<Guid, FormInstanceDto> Instances { get; } = new();
        public ConcurrentDictionary<Guid, List<FormDatas.CreateFormDataDetailDto>> Datas { get; } = new();
    }

    public class FormInstanceAppService : IFormInstanceAppService, ITransientDependency
    {
        private readonly IRepository<Form, Guid> _forms;
        private readonly DynamicFormStore _store;
        private readonly ILogger<FormInstanceAppService> _logger;
        public FormInstanceAppService(IRepository<Form, Guid> forms, DynamicFormStore store, ILogger<FormInstanceAppService> logger)
        {
            _forms = forms;
            _store = store;
            _logger = logger;
        }

        /// <summary>A new instance of an existing form (else EntityNotFoundException) for one business object.</summary>
        public async Task<FormInstanceDto> CreateAsync(CreateFormInstanceDto input)
        {
            var form = await _forms.GetAsync(input.FormId, false);
            var instance = new FormInstanceDto { Id = Guid.NewGuid(), FormId = form.Id, BusinessId = input.BusinessId, BusinessType = input.BusinessType };
            _store.Instances[instance.Id] = instance;
            _logger.LogInformation("Form instance {Id} of form {FormId} for {BusinessType} {BusinessId}",
                instance.Id, form.Id, input.BusinessType, input.BusinessId);
            return instance;
        }
    }
}

namespace Jalrinix.DynamicForm.FormDatas
{
    public class CreateFormDataDetailDto
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public Dictionary<string, object> ExtraProperties { get; set; } = new();
    }

    public class CreateFormDataDto
    {
        public Guid InstanceId { get; set; }
        public string UserName { get; set; }
        public List<CreateFormDataDetailDto> Datas { get; set; } = new();
    }

    public interface IFormDataAppService
    {
        Task CreateAsync(CreateFormDataDto input);
        Task UpdateDataAsync(CreateFormDataDto input);
    }

    /// <summary>Keeps the data of each form instance by field name.</summary>
    public class FormDataAppService : IFormDataAppService, ITransientDependency
    {
        private readonly DynamicFormStore _store;
        private readonly ILogger<FormDataAppService> _logger;
        public FormDataAppService(DynamicFormStore store, ILogger<FormDataAppService> logger)
        {
            _store = store;
            _logger = logger;
        }

        /// <summary>Replaces the instance's data with the given fields.</summary>
        public Task CreateAsync(CreateFormDataDto input) => Save(input, replace: true);

        /// <summary>Overwrites the given fields by name and adds new ones; other fields stay.</summary>
        public Task UpdateDataAsync(CreateFormDataDto input) => Save(input, replace: false);

        private Task Save(CreateFormDataDto input, bool replace)
        {
            var datas = _store.Datas.GetOrAdd(input.InstanceId, _ => new());
            lock (datas)
            {
                if (replace) datas.Clear();
                foreach (var d in input.Datas ?? new())
                {
                    datas.RemoveAll(x => x.Name == d.Name);
                    datas.Add(d);
                }
                _logger.LogInformation("Form instance {Id}: {Count} fields saved by {User}", input.InstanceId, datas.Count, input.UserName);
            }
            return Task.CompletedTask;
        }
    }
}

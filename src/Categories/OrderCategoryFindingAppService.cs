/*
 * Pages order categories and their forms. Both methods count every match to the filter with a
 * separate query, so the total is not limited to the page size. They then fetch one sorted page,
 * map the entities through ObjectMapper and enrich each DTO with more repository calls.
 * SearchAsync fills in each category's DefaultFormId. SearchFormAsync flags the category's default
 * form and copies tag texts from ITagManager.
 */
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.DynamicForm.Tags;
using Jalrinix.WorkOrder.Categories.Dtos;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.WorkOrder.Categories;

public class OrderCategoryFindingAppService : WorkOrderAppService, IOrderCategoryFindingAppService
{
    protected ITagManager FormTagManager { get; }

    protected ICategoryReadOnlyRepository Repository { get; }

    public OrderCategoryFindingAppService(
        ITagManager tagManager,
        ICategoryReadOnlyRepository categoryReadOnlyRepository)
    {
        FormTagManager = tagManager;
        Repository = categoryReadOnlyRepository;
    }

    public async Task<PagedResultDto<OrderCategoryDto>> SearchAsync(GetOrderCategoryRequestDto input)
    {
        var count = await this.Repository.GetCountAsync(input.Filter);
        var list = await this.Repository.GetListAsync(input.Filter, input.Sorting, input.SkipCount,
            input.MaxResultCount);

        var dtos = list.Select(x => this.ObjectMapper.Map<Category, OrderCategoryDto>(x))
            .ToList();
        foreach (var categoryDto in dtos)
        {
            // This runs one query per category on the page, and DefaultFormId stays null when a
            // category has no default form.
            var defaultForm = await Repository.GetDefaultFormAsync(categoryDto.Id);
            categoryDto.DefaultFormId = defaultForm?.Id;
        }

        return new PagedResultDto<OrderCategoryDto>(count, dtos);
    }

    public async Task<PagedResultDto<DynamicForm.Forms.FormDto>> SearchFormAsync(SearchFormRequestDto input)
    {
        var count = await Repository.GetFormCountAsync(input.CategoryId, input.Filter, true);

        var forms = await Repository.GetFormListAsync(input.CategoryId, input.Filter, true, input.Sorting,
            input.SkipCount, input.MaxResultCount);

        var formDtos = forms.Select(x
            => this.ObjectMapper.Map<DynamicForm.Forms.Form, DynamicForm.Forms.FormDto>(x)).ToList();
        foreach (var formDto in formDtos)
        {
            // The default form depends only on input.CategoryId, so every iteration gets the same
            // result, and when it is null no form on the page is flagged IsDefault.
            var defaultForm = await Repository.GetDefaultFormAsync(input.CategoryId);
            formDto.IsDefault = defaultForm != null && defaultForm.Id == formDto.Id;

            // Tags come from the entity's tag links: each TagId is resolved through the tag
            // manager and its Text is appended in link order.
            var form = forms.FirstOrDefault(x => x.Id == formDto.Id);

            foreach (var formTag in form.Tags)
            {
                var tag = await FormTagManager.GetAsync(formTag.TagId);
                formDto.Tags.Add(tag.Text);
            }
        }

        return new PagedResultDto<DynamicForm.Forms.FormDto>(count, formDtos);
    }
}

/*
 * Repository contracts for categories, their dynamic forms and return visits. The read-only
 * category repository adds filtered counts and pages of categories and of the forms attached to a
 * category, each count taking the same filter arguments as its list.
 */
using Jalrinix.DynamicForm.Forms;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.WorkOrder.Categories
{
    public interface ICategoryRepository : IRepository<Category, Guid> { }

    public interface ICategoryReadOnlyRepository : IRepository<Category, Guid>
    {
        Task<long> GetCountAsync(string filter);
        Task<List<Category>> GetListAsync(string filter, string sorting, int skipCount, int maxResultCount);
        /// <summary>The category's default form, or null.</summary>
        Task<Form> GetDefaultFormAsync(Guid categoryId);
        Task<long> GetFormCountAsync(Guid? categoryId, string filter, bool onlyEnabled);
        /// <summary>The category's forms with their tag links.</summary>
        Task<List<Form>> GetFormListAsync(Guid? categoryId, string filter, bool onlyEnabled, string sorting, int skipCount, int maxResultCount);
    }
}

namespace Jalrinix.WorkOrder.ReturnVisits
{
    /// <summary>
    /// Return visits get only the standard repository operations.
    /// </summary>
    public interface IReturnVisitRepository : IRepository<ReturnVisit, Guid> { }
}

/*
 * Holds the user-reference, category and statistics shapes used by the order and processing
 * contracts, along with the category-search and status-statistics service interfaces. User
 * references come in two weights. WithUserIdDto carries only ids. WithUserId, UserDto and
 * DutyWithUserDto also carry names and organization unit display text.
 */
using Jalrinix.DynamicForm.Forms;
using Jalrinix.WorkOrder.Categories.Dtos;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.WorkOrder.Users
{
    /// <summary>A user with the organization unit in which it acts; name and unit display are filled by the caller.</summary>
    public class WithUserId
    {
        public WithUserId() { }
        /// <summary>
        /// The organization unit defaults to null, so new WithUserId(id) names a user with no unit.
        /// </summary>
        public WithUserId(Guid userId, Guid? organizationUnitId = null) { UserId = userId; OrganizationUnitId = organizationUnitId; }
        public Guid UserId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public string UserName { get; set; }
        public string OrganizationUnitDisplay { get; set; }
    }
    /// <summary>
    /// Id-only form used in the create, update and processing inputs.
    /// </summary>
    public class WithUserIdDto
    {
        public WithUserIdDto() { }
        public WithUserIdDto(Guid userId, Guid? organizationUnitId = null) { UserId = userId; OrganizationUnitId = organizationUnitId; }
        public Guid UserId { get; set; }
        public Guid? OrganizationUnitId { get; set; }
    }
    public class UserDto
    {
        public Guid Id { get; set; }
        public string UserName { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public string OrganizationUnitDisplay { get; set; }
    }
    /// <summary>
    /// A helper user paired with the duty user it assists, the same pair Order.AddDutyWithUser
    /// records.
    /// </summary>
    public class DutyWithUserDto
    {
        public Guid DutyUserId { get; set; }
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public string OrganizationUnitDisplay { get; set; }
        public DateTime CreationTime { get; set; }
    }
}

namespace Jalrinix.WorkOrder.Categories
{
    public class OrderCategoryDto : EntityDto<Guid>
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public int Sort { get; set; }
        public int FormCount { get; set; }
        public Guid? DefaultFormId { get; set; }
    }

    /// <summary>Search of work-order categories and of a category's forms.</summary>
    public interface IOrderCategoryFindingAppService : IApplicationService
    {
        Task<PagedResultDto<OrderCategoryDto>> SearchAsync(GetOrderCategoryRequestDto input);
        /// <summary>
        /// Lists the forms of one category; SearchFormRequestDto requires a CategoryId because it
        /// is not nullable.
        /// </summary>
        Task<PagedResultDto<FormDto>> SearchFormAsync(SearchFormRequestDto input);
    }
}

namespace Jalrinix.WorkOrder.Categories.Dtos
{
    public class GetOrderCategoryRequestDto : PagedAndSortedResultRequestDto { public string Filter { get; set; } }
    public class SearchFormRequestDto : PagedAndSortedResultRequestDto { public Guid CategoryId { get; set; } public string Filter { get; set; } }
}

namespace Jalrinix.WorkOrder.Statistics
{
    /// <summary>
    /// Begin, End and DeviceId are all nullable, so a request may leave any of them out.
    /// </summary>
    public class OrderStatisticsRequestDto { public DateTime? Begin { get; set; } public DateTime? End { get; set; } public Guid? DeviceId { get; set; } }
    public class OrderStatusStatisticsDto { public string Name { get; set; } public long Value { get; set; } }

    /// <summary>Counts of orders by status.</summary>
    public interface IOrderStatisticsAppService : IApplicationService
    {
        Task<IList<OrderStatusStatisticsDto>> OrderStatusStatisticsAsync(OrderStatisticsRequestDto input);
    }
}

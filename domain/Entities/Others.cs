/*
 * Holds the work-order entities outside the order's child rows: order log entries, categories with
 * their form links, return visits and device rows. OrderLog and ReturnVisit are aggregate roots
 * that implement IMultiTenant and take their TenantId from the constructor, while ABP creation
 * auditing fills their creation time and creator on insert. Category owns its CategoryForm links
 * through Forms, which WorkOrderDbContext keys by the pair (CategoryId, FormId) and deletes
 * together with the category.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.WorkOrder.Orders
{
    /// <summary>An entry of an order's log: who (Operator) did what (Type, Message).</summary>
    public class OrderLog : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; protected set; }
        public Guid OrderId { get; protected set; }
        public Guid Operator { get; protected set; }
        public OrderLogTypes Type { get; protected set; }
        public string? Message { get; protected set; }
        public string? Remark { get; protected set; }
        /// <summary>
        /// Optional; the constructor leaves it null unless a value is passed.
        /// </summary>
        public string? ProcessInstanceId { get; protected set; }
        protected OrderLog() { }
        public OrderLog(Guid id, Guid orderId, Guid @operator, OrderLogTypes type, string message, string processInstanceId = null,
            Guid? tenantId = null)
        { Id = id; OrderId = orderId; Operator = @operator; Type = type; Message = message; ProcessInstanceId = processInstanceId; TenantId = tenantId; }
        /// <summary>
        /// The only change an OrderLog allows after construction.
        /// </summary>
        public void SetRemark(string remark) => Remark = remark;
    }
}
namespace Jalrinix.WorkOrder.Categories
{
    /// <summary>A work-order category; its forms are linked through <see cref="CategoryForm"/>.</summary>
    public class Category : Entity<Guid>
    {
        public string? Name { get; protected set; }
        public string? Code { get; protected set; }
        public string? Description { get; protected set; }
        public int Sort { get; protected set; }
        /// <summary>
        /// Starts as an empty list so AddForm works on a new Category; on a stored category it
        /// holds only the links loaded through EfCoreCategoryRepository.IncludeDetails.
        /// </summary>
        public List<CategoryForm> Forms { get; protected set; } = new();
        protected Category() { }
        public Category(Guid id, string name, string code = null, string description = null, int sort = 0)
        { Id = id; Name = name; Code = code; Description = description; Sort = sort; }
        /// <summary>
        /// Builds the link from this category's Id, so the Id must already be set; because the
        /// database key is (CategoryId, FormId), adding the same form twice makes the save fail,
        /// and the method does not look at the IsDefault flag of the existing links.
        /// </summary>
        public void AddForm(Guid formId, bool isDefault = false) => Forms.Add(new CategoryForm(Id, formId, isDefault));
    }
    /// <summary>Link of a category to a dynamic form (Jalrinix.DynamicForm.Forms.Form); at most one is the default.</summary>
    public class CategoryForm
    {
        /// <summary>
        /// CategoryForm has no Id of its own; WorkOrderDbContext uses CategoryId and FormId
        /// together as its key.
        /// </summary>
        public Guid CategoryId { get; protected set; }
        public Guid FormId { get; protected set; }
        public bool IsDefault { get; protected set; }
        protected CategoryForm() { }
        public CategoryForm(Guid categoryId, Guid formId, bool isDefault) { CategoryId = categoryId; FormId = formId; IsDefault = isDefault; }
    }
}
namespace Jalrinix.WorkOrder.ReturnVisits
{
    /// <summary>A return visit to the requester after an order was handled.</summary>
    public class ReturnVisit : CreationAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public Guid? TenantId { get; protected set; }
        public Guid OrderId { get; protected set; }
        public string? Content { get; protected set; }
        /// <summary>
        /// Stored as given; the constructor applies no range check.
        /// </summary>
        public int Satisfaction { get; protected set; }
        protected ReturnVisit() { }
        public ReturnVisit(Guid id, Guid orderId, string content, int satisfaction, Guid? tenantId = null)
        { Id = id; OrderId = orderId; Content = content; Satisfaction = satisfaction; TenantId = tenantId; }
    }
}
namespace Jalrinix.WorkOrder.AssetAndDevices
{
    /// <summary>A device row (read by IAssetAndDeviceManager.FindAsync by Id); no job here writes it.</summary>
    public class Device : Entity<Guid>
    {
        public Guid? AssetId { get; protected set; }
        public Guid? DeviceId { get; protected set; }
        public string? DeviceCode { get; protected set; }
        public string? DeviceName { get; protected set; }
        public string? Position { get; protected set; }
        public bool IsCrucial { get; protected set; }
        protected Device() { }
        public Device(Guid id, Guid? assetId, Guid? deviceId, string deviceCode, string deviceName, string position, bool isCrucial)
        { Id = id; AssetId = assetId; DeviceId = deviceId; DeviceCode = deviceCode; DeviceName = deviceName; Position = position; IsCrucial = isCrucial; }
    }
}

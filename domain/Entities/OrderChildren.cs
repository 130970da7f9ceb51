using Jalrinix.DynamicForm.Tags;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;

namespace Jalrinix.WorkOrder.Orders;

/// <summary>Link of an order to a dynamic-form tag; Tag is loaded with the order's details.</summary>
public class OrderTag : Entity<Guid>
{
    public Guid OrderId { get; protected set; }
    /// <summary>
    /// Foreign key of the Tag navigation, configured in WorkOrderDbContext with Tag having no
    /// collection back to OrderTag.
    /// </summary>
    public Guid TagId { get; protected set; }
    public Tag? Tag { get; protected set; }
    protected OrderTag() { }
    /// <summary>
    /// Copies only tag.Id, so Tag stays null on a new instance and is filled only when the order is
    /// read with details (Include Tags then Tag).
    /// </summary>
    public OrderTag(Guid orderId, Tag tag) { Id = Guid.NewGuid(); OrderId = orderId; TagId = tag.Id; }
}
public class OrderAttachment : Entity<Guid>
{
    public Guid OrderId { get; protected set; }
    public string? FileToken { get; protected set; }
    protected OrderAttachment() { }
    public OrderAttachment(Guid orderId, string fileToken) { Id = Guid.NewGuid(); OrderId = orderId; FileToken = fileToken; }
}
public class OrderDutyUser : Entity<Guid>
{
    public Guid OrderId { get; protected set; }
    public Guid UserId { get; protected set; }
    public Guid? OrganizationUnitId { get; protected set; }
    public string? UserName { get; protected set; }
    /// <summary>
    /// The only publicly settable property in this file; the class does not implement ISoftDelete,
    /// so the flag is an ordinary column and rows with it set are still returned unless a caller
    /// filters them.
    /// </summary>
    public bool IsDeleted { get; set; }
    protected OrderDutyUser() { }
    public OrderDutyUser(Guid orderId, Guid userId, Guid? organizationUnitId, string userName)
    { Id = Guid.NewGuid(); OrderId = orderId; UserId = userId; OrganizationUnitId = organizationUnitId; UserName = userName; }
}
/// <summary>A helper (UserId) of a duty user (DutyUserId); CreationTime is stamped on insert.</summary>
public class OrderDutyWithUser : CreationAuditedEntity<Guid>
{
    public Guid OrderId { get; protected set; }
    public Guid DutyUserId { get; protected set; }
    public Guid UserId { get; protected set; }
    public Guid? OrganizationUnitId { get; protected set; }
    protected OrderDutyWithUser() { }
    public OrderDutyWithUser(Guid orderId, Guid dutyUserId, Guid userId, Guid? organizationUnitId)
    { Id = Guid.NewGuid(); OrderId = orderId; DutyUserId = dutyUserId; UserId = userId; OrganizationUnitId = organizationUnitId; }
}
public class OrderCopyToUser : Entity<Guid>
{
    public Guid OrderId { get; protected set; }
    public Guid UserId { get; protected set; }
    public Guid? OrganizationUnitId { get; protected set; }
    protected OrderCopyToUser() { }
    public OrderCopyToUser(Guid orderId, Guid userId, Guid? organizationUnitId)
    { Id = Guid.NewGuid(); OrderId = orderId; UserId = userId; OrganizationUnitId = organizationUnitId; }
}
/// <summary>A todo item linked to the order; OrderProcessRecordId is the record that completed it.</summary>
public class OrderCompleteTodo : Entity<Guid>
{
    public Guid OrderId { get; protected set; }
    public Guid TodoItemId { get; protected set; }
    public string? Title { get; protected set; }
    public Guid? OrderProcessRecordId { get; protected set; }
    public bool Completed { get; protected set; }
    protected OrderCompleteTodo() { }
    /// <summary>
    /// Leaves Completed false even when a record id is given; only Complete sets the flag.
    /// </summary>
    public OrderCompleteTodo(Guid orderId, Guid todoItemId, string title, Guid? orderProcessRecordId)
    { Id = Guid.NewGuid(); OrderId = orderId; TodoItemId = todoItemId; Title = title; OrderProcessRecordId = orderProcessRecordId; }
    /// <summary>
    /// Overwrites any earlier record id, so calling it twice keeps the last record while Completed
    /// stays true.
    /// </summary>
    public void Complete(Guid orderProcessRecordId) { OrderProcessRecordId = orderProcessRecordId; Completed = true; }
}
public class OrderTodo : Entity<Guid>
{
    public Guid OrderId { get; protected set; }
    public Guid TodoItemId { get; protected set; }
    public string? Title { get; protected set; }
    protected OrderTodo() { }
    public OrderTodo(Guid orderId, Guid todoItemId, string title) { Id = Guid.NewGuid(); OrderId = orderId; TodoItemId = todoItemId; Title = title; }
}
/// <summary>An extra dynamic form attached to the order (its form instance).</summary>
public class OrderExtraForm : Entity<Guid>
{
    public Guid OrderId { get; protected set; }
    public Guid FormInstanceId { get; protected set; }
    public string? Name { get; protected set; }
    public bool NeedAudit { get; protected set; }
    public bool Necessary { get; protected set; }
    protected OrderExtraForm() { }
    public OrderExtraForm(Guid orderId, Guid formInstanceId, string name, bool needAudit, bool necessary)
    { Id = Guid.NewGuid(); OrderId = orderId; FormInstanceId = formInstanceId; Name = name; NeedAudit = needAudit; Necessary = necessary; }
}
/// <summary>A knowledge-base article referenced by the order.</summary>
public class OrderKnowledgeAttachment : Entity<Guid>
{
    public Guid OrderId { get; protected set; }
    public Guid ArticleId { get; protected set; }
    public string? ArticleTitle { get; protected set; }
    protected OrderKnowledgeAttachment() { }
    public OrderKnowledgeAttachment(Guid orderId, Guid articleId, string articleTitle)
    { Id = Guid.NewGuid(); OrderId = orderId; ArticleId = articleId; ArticleTitle = articleTitle; }
}
/// <summary>A spare part used by a process record of the order.</summary>
public class OrderSparePart : Entity<Guid>
{
    public Guid OrderId { get; protected set; }
    public Guid SparePartId { get; protected set; }
    public string? Name { get; protected set; }
    public string? Code { get; protected set; }
    public int Count { get; protected set; }
    public string? Specification { get; protected set; }
    public string? Unit { get; protected set; }
    public Guid? OrderProcessRecordId { get; protected set; }
    public Guid? EntityId { get; protected set; }
    public string? EntityTypeName { get; protected set; }
    public string? EntityName { get; protected set; }
    protected OrderSparePart() { }
    /// <summary>
    /// Unlike its sibling rows, the Id comes from the caller, and the constructor requires a
    /// non-null process record id even though the property is nullable.
    /// </summary>
    public OrderSparePart(Guid id, Guid orderId, Guid sparePartId, string name, string code, int count, string specification,
        string unit, Guid orderProcessRecordId)
    {
        Id = id; OrderId = orderId; SparePartId = sparePartId; Name = name; Code = code; Count = count;
        Specification = specification; Unit = unit; OrderProcessRecordId = orderProcessRecordId;
    }
    /// <summary>
    /// Replaces all three entity fields together; passing a null entityId clears the id but still
    /// stores the given names.
    /// </summary>
    public void SetEntity(Guid? entityId, string entityTypeName, string entityName)
    { EntityId = entityId; EntityTypeName = entityTypeName; EntityName = entityName; }
}

using Jalrinix.DynamicForm.Tags;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.WorkOrder.Orders;

/// <summary>The work order aggregate.</summary>
public class Order : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Set only by the constructor; IMultiTenant lets ABP filter orders by tenant.
    /// </summary>
    public Guid? TenantId { get; protected set; }
    public string? Code { get; protected set; }
    public string? Title { get; protected set; }
    public Guid? CategoryId { get; protected set; }
    public string? Contacts { get; protected set; }
    public string? ContactNumber { get; protected set; }
    public string? ContactType { get; protected set; }
    public string? Description { get; protected set; }
    public bool Preferential { get; protected set; }
    public string? SeverityLevel { get; protected set; }
    public OrderStatus Status { get; protected set; }
    /// <summary>True from creation; <see cref="Stop"/> clears it.</summary>
    public bool Started { get; protected set; } = true;
    /// <summary>
    /// Public setters, unlike the rest, so callers may assign these two directly.
    /// </summary>
    public bool IsSupplement { get; set; }
    public Guid? OrganizationUnitId { get; set; }
    public Guid? DutyOrganizationUnitId { get; protected set; }
    public string? CreateToken { get; protected set; }
    public Guid? ChatChannelId { get; protected set; }
    public DateTime? PlanStartTime { get; protected set; }
    public string? PlanStartTimeReason { get; protected set; }
    public DateTime? PlanEndTime { get; protected set; }
    public int? TimeLimit { get; protected set; }
    public DateTime? RealStartTime { get; protected set; }
    public DateTime? RealEndTime { get; protected set; }
    /// <summary>
    /// Written only by SetStatus when it is given an end time; RealEndTime is separate.
    /// </summary>
    public DateTime? EndTime { get; protected set; }
    public string? Position { get; protected set; }
    public string? Auditor { get; protected set; }
    public Guid? AssetId { get; protected set; }
    public Guid? DeviceId { get; protected set; }
    public string? DeviceCode { get; protected set; }
    public string? DeviceName { get; protected set; }
    public DateTime? FaultTime { get; protected set; }
    public Guid? SourceId { get; protected set; }
    public string? SourceName { get; protected set; }
    public int? BusinessType { get; protected set; }
    public string? BusinessKey { get; protected set; }
    public Guid? DynamicFormId { get; protected set; }
    public Guid? DynamicFormInstanceId { get; protected set; }
    public string? ProcessDefinitionKey { get; protected set; }
    public string? ProcessInstanceId { get; protected set; }

    /// <summary>
    /// Collections start empty, so the Add methods can run right after construction.
    /// </summary>
    public List<OrderTag> Tags { get; protected set; } = new();
    public List<OrderAttachment> Attachments { get; protected set; } = new();
    public List<OrderDutyUser> DutyUsers { get; protected set; } = new();
    public List<OrderDutyWithUser> DutyWithUsers { get; protected set; } = new();
    public List<OrderCopyToUser> CopyToUsers { get; protected set; } = new();
    public List<OrderCompleteTodo> CompleteTodos { get; protected set; } = new();
    public List<OrderTodo> Todos { get; protected set; } = new();
    public List<OrderExtraForm> ExtraForms { get; protected set; } = new();
    public List<OrderKnowledgeAttachment> Articles { get; protected set; } = new();
    public List<OrderSparePart> SpareParts { get; protected set; } = new();

    /// <summary>
    /// Parameterless constructor for the persistence layer to materialize stored orders.
    /// </summary>
    protected Order() { }
    /// <summary>
    /// Sets the core fields. Code, contact type, device, times and collections are left to the Set
    /// and Add methods, and Started begins true.
    /// </summary>
    public Order(Guid id, Guid? categoryId, string title, string contacts, string contactNumber, string description,
        bool preferential, string severityLevel, OrderStatus status, Guid? tenantId)
    {
        Id = id; CategoryId = categoryId; Title = title; Contacts = contacts; ContactNumber = contactNumber;
        Description = description; Preferential = preferential; SeverityLevel = severityLevel; Status = status; TenantId = tenantId;
    }

    public void SetCode(string code) => Code = code;
    public void SetChatChannelId(Guid channelId) => ChatChannelId = channelId;
    /// <summary>
    /// Takes a non-nullable id, so neither this nor SetDutyOrganizationUnit can clear its value.
    /// </summary>
    public void SetCategoryId(Guid categoryId) => CategoryId = categoryId;
    public void SetDescription(string description) => Description = description;
    public void SetContacts(string contacts) => Contacts = contacts;
    public void SetContactNumber(string contactNumber) => ContactNumber = contactNumber;
    public void SetContactType(string contactType) => ContactType = contactType;
    public void SetPreferential(bool preferential) => Preferential = preferential;
    public void SetSeverityLevel(string severityLevel) => SeverityLevel = severityLevel;
    public void SetPosition(string position) => Position = position;
    public void SetAuditor(string auditor) => Auditor = auditor;
    public void SetCreateToken(string token) => CreateToken = token;
    public void SetDutyOrganizationUnit(Guid organizationUnitId) => DutyOrganizationUnitId = organizationUnitId;
    /// <summary>
    /// Start and reason are always written together; a later call overwrites the earlier reason.
    /// </summary>
    public void SetPlanStartTime(DateTime start, string reason) { PlanStartTime = start; PlanStartTimeReason = reason; }
    public void SetPlanEndTime(DateTime end) => PlanEndTime = end;
    public void SetTimeLimit(int hours) => TimeLimit = hours;
    /// <summary>Sets the status; a given end time is kept as the order's end time.</summary>
    public void SetStatus(OrderStatus status, DateTime? endTime = null) { Status = status; if (endTime != null) EndTime = endTime; }
    /// <summary>Sets the real start and end; a call with the start only keeps the current end.</summary>
    public void SetRealStartEndTime(DateTime? start, DateTime? end = null) { RealStartTime = start; if (end != null) RealEndTime = end; }
    public void SetDevice(Guid? assetId, Guid? deviceId, string deviceCode, string deviceName, DateTime? faultTime)
    { AssetId = assetId; DeviceId = deviceId; DeviceCode = deviceCode; DeviceName = deviceName; FaultTime = faultTime; }
    public void SetSource(Guid? sourceId, string sourceName) { SourceId = sourceId; SourceName = sourceName; }
    /// <summary>
    /// Takes a non-nullable type although the property is nullable, so this method cannot clear it.
    /// </summary>
    public void SetBusiness(int businessType, string businessKey) { BusinessType = businessType; BusinessKey = businessKey; }
    public void SetWorkflowTemplate(string processDefinitionKey, string processInstanceId)
    { ProcessDefinitionKey = processDefinitionKey; ProcessInstanceId = processInstanceId; }
    public void SetDynamicForm(Guid formId, Guid instanceId) { DynamicFormId = formId; DynamicFormInstanceId = instanceId; }
    public void Stop() => Started = false;

    /// <summary>
    /// Adds a tag only when no existing OrderTag has the same TagId; adding tag T twice leaves one
    /// entry.
    /// </summary>
    public void AddTag(Tag tag) { if (Tags.All(x => x.TagId != tag.Id)) Tags.Add(new OrderTag(Id, tag)); }
    public void ClearTags() => Tags.Clear();
    /// <summary>
    /// Appends without a duplicate check; the same token added twice gives two attachments.
    /// </summary>
    public void AddAttachment(string fileToken) => Attachments.Add(new OrderAttachment(Id, fileToken));
    /// <summary>
    /// Soft-deleted entries are ignored in the duplicate check. If user U has only a deleted entry,
    /// All returns true and a new entry is added. If U has an active entry, All returns false and
    /// nothing changes.
    /// </summary>
    public void AddDutyUser(Guid userId, Guid? organizationUnitId, string userName)
    { if (DutyUsers.All(x => x.UserId != userId || x.IsDeleted)) DutyUsers.Add(new OrderDutyUser(Id, userId, organizationUnitId, userName)); }
    /// <summary>
    /// Checks for duplicates on the pair: a helper can assist two duty users, but not the same duty
    /// user twice.
    /// </summary>
    public void AddDutyWithUser(Guid dutyUserId, Guid userId, Guid? organizationUnitId)
    { if (DutyWithUsers.All(x => x.DutyUserId != dutyUserId || x.UserId != userId)) DutyWithUsers.Add(new OrderDutyWithUser(Id, dutyUserId, userId, organizationUnitId)); }
    /// <summary>
    /// Keyed by user only; adding the same user again with another unit keeps the first unit.
    /// </summary>
    public void AddCopyToUser(Guid userId, Guid? organizationUnitId)
    { if (CopyToUsers.All(x => x.UserId != userId)) CopyToUsers.Add(new OrderCopyToUser(Id, userId, organizationUnitId)); }
    public void AddArticle(Guid articleId, string articleTitle)
    { if (Articles.All(x => x.ArticleId != articleId)) Articles.Add(new OrderKnowledgeAttachment(Id, articleId, articleTitle)); }
    /// <summary>
    /// Appends on every call; binding the same form instance twice yields two entries.
    /// </summary>
    public void AddExtraForm(Guid formInstanceId, string name, bool needAudit, bool necessary)
        => ExtraForms.Add(new OrderExtraForm(Id, formInstanceId, name, needAudit, necessary));
    public void AddCompleteTodo(Guid todoItemId, string title, Guid? orderProcessRecordId)
        => CompleteTodos.Add(new OrderCompleteTodo(Id, todoItemId, title, orderProcessRecordId));
    /// <summary>Marks a linked todo as completed by the given record (adds the link if missing).</summary>
    public void CompleteTodo(Guid todoItemId, string title, Guid orderProcessRecordId)
    {
        var todo = CompleteTodos.FirstOrDefault(x => x.TodoItemId == todoItemId);
        // When no link exists, a new entry carrying the record id is added; otherwise the existing
        // entry's Complete records the id.
        if (todo == null) CompleteTodos.Add(new OrderCompleteTodo(Id, todoItemId, title, orderProcessRecordId));
        else todo.Complete(orderProcessRecordId);
    }
    /// <summary>
    /// Appends the prepared OrderSparePart as given, without a duplicate check.
    /// </summary>
    public void AddSparePart(OrderSparePart sparePart) => SpareParts.Add(sparePart);
}

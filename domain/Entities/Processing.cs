/*
 * Models how an order is worked: OrderProcess tracks one handler's progress and extra forms,
 * OrderProcessRecord logs each step with tags and helper users, OrderTransformation records a
 * hand-over to the next processor, and OrderPauseRecord spans a pause. All four are aggregate
 * roots with ABP creation auditing, and all but OrderPauseRecord implement IMultiTenant. Child
 * rows are added through their owning root, which passes its own Id as the foreign key, so the
 * root's Id must be set before children are added. State changes are plain setters that accept any
 * value, so callers decide the order of status, start time and end time.
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Jalrinix.WorkOrder.Processing;

/// <summary>One duty user's handling of an order: its current processor and state.</summary>
public class OrderProcess : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid OrderId { get; protected set; }
    /// <summary>
    /// Read by EfCoreOrderRepository's pendingAssignee and processingAssignee filters together with
    /// ProcessStatus to find the orders a user is working on.
    /// </summary>
    public Guid? CurrentProcessor { get; protected set; }
    public Guid? CurrentProcessorOrganizationUnitId { get; protected set; }
    public ProcessStatus ProcessStatus { get; protected set; }
    public DateTime? StartTime { get; protected set; }
    public DateTime? EndTime { get; protected set; }
    public string? PauseOrderProcessInstanceId { get; protected set; }
    public string? PauseOrderRemark { get; protected set; }
    /// <summary>
    /// Loaded only through EfCoreOrderProcessRepository.IncludeDetails; without it the list is
    /// empty even when rows exist.
    /// </summary>
    public List<OrderProcessExtraForm> ExtraForms { get; protected set; } = new();
    protected OrderProcess() { }
    /// <summary>
    /// A new process starts at ProcessStatus.Default with no start or end time.
    /// </summary>
    public OrderProcess(Guid id, Guid orderId, Guid? currentProcessor, Guid? currentProcessorOrganizationUnitId, Guid? tenantId)
    {
        Id = id; OrderId = orderId; CurrentProcessor = currentProcessor;
        CurrentProcessorOrganizationUnitId = currentProcessorOrganizationUnitId; TenantId = tenantId; ProcessStatus = ProcessStatus.Default;
    }
    public void SetStatus(ProcessStatus status) => ProcessStatus = status;
    public void SetStartTime(DateTime? startTime) => StartTime = startTime;
    public void SetEndTime(DateTime? endTime) => EndTime = endTime;
    /// <summary>
    /// Takes a non-null processor, so this method can replace the current processor but never clear
    /// it.
    /// </summary>
    public void SetCurrentProcessor(Guid processor, Guid? organizationUnitId)
    { CurrentProcessor = processor; CurrentProcessorOrganizationUnitId = organizationUnitId; }
    public void SetPauseOrderProcessInstanceId(string processInstanceId) => PauseOrderProcessInstanceId = processInstanceId;
    public void SetPauseOrderRemark(string remark) => PauseOrderRemark = remark;
    /// <summary>
    /// Uses this process's Id as ProcessId; the row is inserted when the process is saved because
    /// WorkOrderDbContext marks Guid keys as never store-generated.
    /// </summary>
    public void AddExtraForm(Guid formInstanceId, string name, bool needAudit, bool necessary)
        => ExtraForms.Add(new OrderProcessExtraForm(Id, formInstanceId, name, needAudit, necessary));
}

/// <summary>A form instance bound to a process; Audited/Submitted are set by the caller.</summary>
public class OrderProcessExtraForm : Entity<Guid>
{
    public Guid ProcessId { get; protected set; }
    public Guid FormInstanceId { get; protected set; }
    public string? Name { get; protected set; }
    public bool NeedAudit { get; protected set; }
    public bool Necessary { get; protected set; }
    /// <summary>
    /// Audited and Submitted can be set by any caller, while Completed changes only through
    /// SetCompleted.
    /// </summary>
    public bool Audited { get; set; }
    public bool Submitted { get; set; }
    public bool Completed { get; protected set; }
    protected OrderProcessExtraForm() { }
    public OrderProcessExtraForm(Guid processId, Guid formInstanceId, string name, bool needAudit, bool necessary)
    { Id = Guid.NewGuid(); ProcessId = processId; FormInstanceId = formInstanceId; Name = name; NeedAudit = needAudit; Necessary = necessary; }
    /// <summary>
    /// One-way: nothing in this class sets Completed back to false.
    /// </summary>
    public void SetCompleted() => Completed = true;
}

/// <summary>One entry of an order's history (read, flow, reply, sign-off, close).</summary>
public class OrderProcessRecord : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid OrderId { get; protected set; }
    /// <summary>
    /// Nullable, so a record can belong to the order without being tied to a process;
    /// EfCoreOrderProcessRecordRepository filters on it only when a non-empty id is given.
    /// </summary>
    public Guid? ProcessId { get; protected set; }
    /// <summary>The user who made the record.</summary>
    public Guid UserId { get; protected set; }
    public OrderProcessRecordType Type { get; protected set; }
    public DateTime? StartTime { get; protected set; }
    public DateTime? FinishTime { get; protected set; }
    public Guid? OrganizationUnitId { get; protected set; }
    public Guid? NextProcessor { get; protected set; }
    public Guid? NextProcessorOrganizationUnitId { get; protected set; }
    public string? ProcessInfo { get; protected set; }
    public string? Remark { get; protected set; }
    public string? Text { get; protected set; }
    public string? FileToken { get; protected set; }
    /// <summary>
    /// Holds only the tags loaded through IncludeDetails, which AddTag checks for duplicates.
    /// </summary>
    public List<OrderProcessRecordTag> Tags { get; protected set; } = new();
    public List<OrderProcessRecordDutyWithUser> DutyWithUsers { get; protected set; } = new();
    protected OrderProcessRecord() { }
    public OrderProcessRecord(Guid id, Guid orderId, Guid userId, OrderProcessRecordType type, Guid? processId,
        DateTime? startTime, DateTime? finishTime, Guid? organizationUnitId, Guid? nextProcessor,
        Guid? nextProcessorOrganizationUnitId, Guid? tenantId)
    {
        Id = id; OrderId = orderId; UserId = userId; Type = type; ProcessId = processId; StartTime = startTime;
        FinishTime = finishTime; OrganizationUnitId = organizationUnitId; NextProcessor = nextProcessor;
        NextProcessorOrganizationUnitId = nextProcessorOrganizationUnitId; TenantId = tenantId;
    }
    public void SetProcessInfo(string processInfo) => ProcessInfo = processInfo;
    public void SetRemark(string remark) => Remark = remark;
    public void SetText(string text) => Text = text;
    public void SetFileToken(string fileToken) => FileToken = fileToken;
    /// <summary>
    /// Compares with string !=, which is ordinal and case-sensitive: AddTag("a") twice adds one
    /// row, but "a" and "A" add two; a tag already stored but not loaded is not detected.
    /// </summary>
    public void AddTag(string tag) { if (Tags.All(x => x.Tag != tag)) Tags.Add(new OrderProcessRecordTag(Id, tag)); }
    /// <summary>
    /// Adds each helper user once per record, checked against the loaded list only, the same way as
    /// AddTag.
    /// </summary>
    public void AddDutyWithUser(Guid userId) { if (DutyWithUsers.All(x => x.UserId != userId)) DutyWithUsers.Add(new OrderProcessRecordDutyWithUser(Id, userId)); }
}
public class OrderProcessRecordTag : Entity<Guid>
{
    public Guid RecordId { get; protected set; }
    public string? Tag { get; protected set; }
    protected OrderProcessRecordTag() { }
    public OrderProcessRecordTag(Guid recordId, string tag) { Id = Guid.NewGuid(); RecordId = recordId; Tag = tag; }
}
/// <summary>A helper user named on a process record.</summary>
public class OrderProcessRecordDutyWithUser : Entity<Guid>
{
    public Guid RecordId { get; protected set; }
    public Guid UserId { get; protected set; }
    protected OrderProcessRecordDutyWithUser() { }
    public OrderProcessRecordDutyWithUser(Guid recordId, Guid userId) { Id = Guid.NewGuid(); RecordId = recordId; UserId = userId; }
}

/// <summary>A hand-over of a process from Processor to NextProcessor; Viewed once the receiver has read it.</summary>
public class OrderTransformation : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; protected set; }
    public Guid OrderId { get; protected set; }
    /// <summary>
    /// Indexed in WorkOrderDbContext so GetLastAsync can find a process's latest hand-over.
    /// </summary>
    public Guid ProcessId { get; protected set; }
    public Guid? Processor { get; protected set; }
    public Guid? NextProcessor { get; protected set; }
    public Guid? NextProcessorOrganizationUnitId { get; protected set; }
    public DateTime? StartTime { get; protected set; }
    public DateTime? FinishTime { get; protected set; }
    public bool Viewed { get; protected set; }
    public DateTime? ViewTime { get; protected set; }
    protected OrderTransformation() { }
    public OrderTransformation(Guid id, Guid orderId, Guid processId, Guid? processor, Guid? nextProcessor,
        Guid? nextProcessorOrganizationUnitId, DateTime? startTime, DateTime? finishTime, Guid? tenantId)
    {
        Id = id; OrderId = orderId; ProcessId = processId; Processor = processor; NextProcessor = nextProcessor;
        NextProcessorOrganizationUnitId = nextProcessorOrganizationUnitId; StartTime = startTime; FinishTime = finishTime; TenantId = tenantId;
    }
    /// <summary>
    /// Stamps local time on every call, so viewing again moves ViewTime forward while Viewed stays
    /// true.
    /// </summary>
    public void View() { Viewed = true; ViewTime = DateTime.Now; }
}

/// <summary>A pause of a process; EndTime is set on restart.</summary>
public class OrderPauseRecord : CreationAuditedAggregateRoot<Guid>
{
    /// <summary>
    /// Has no TenantId, so ABP's multi-tenant filter does not apply to pause records.
    /// </summary>
    public Guid OrderId { get; protected set; }
    public Guid OrderProcessId { get; protected set; }
    /// <summary>
    /// Required; EfCoreOrderPauseRecordRepository.GetLastPauseRecordAsync picks the record with the
    /// latest StartTime.
    /// </summary>
    public DateTime StartTime { get; protected set; }
    public DateTime? EndTime { get; protected set; }
    public string? Remark { get; protected set; }
    protected OrderPauseRecord() { }
    public OrderPauseRecord(Guid id, Guid orderId, Guid orderProcessId, DateTime startTime, DateTime? endTime, string remark)
    { Id = id; OrderId = orderId; OrderProcessId = orderProcessId; StartTime = startTime; EndTime = endTime; Remark = remark; }
    /// <summary>
    /// Overwrites any earlier end time; EndTime stays null while the pause is open.
    /// </summary>
    public void SetEndTime(DateTime endTime) => EndTime = endTime;
}

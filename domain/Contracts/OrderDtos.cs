using Jalrinix.AbpExtensions.Users.Mapping;
using Jalrinix.WorkOrder.AssetAndDevices.Dtos.Devices;
using Jalrinix.WorkOrder.Processing;
using Jalrinix.WorkOrder.Users;
using Volo.Abp.Application.Dtos;

namespace Jalrinix.WorkOrder.Orders;

/// <summary>
/// Read model of an order; every collection property starts empty rather than null, so a consumer
/// can enumerate them without a null check even when nothing was filled.
/// </summary>
public class WorkOrderDto : EntityDto<Guid>
{
    public string Code { get; set; }
    public string Title { get; set; }
    public Guid? CategoryId { get; set; }
    public string Description { get; set; }
    public string Contacts { get; set; }
    public string ContactNumber { get; set; }
    public string ContactType { get; set; }
    public bool Preferential { get; set; }
    public string SeverityLevel { get; set; }
    /// <summary>
    /// OrderStatus gives Pending, Processing and Processed the same values as Created, Doing and
    /// Audit, so either name matches the same status here.
    /// </summary>
    public OrderStatus Status { get; set; }
    public bool Started { get; set; }
    public bool IsSupplement { get; set; }
    public Guid? OrganizationUnitId { get; set; }
    public Guid? DutyOrganizationUnitId { get; set; }
    public string DutyOrganizationUnitDisplay { get; set; }
    public Guid? ChatChannelId { get; set; }
    public DateTime? PlanStartTime { get; set; }
    public DateTime? PlanEndTime { get; set; }
    public int? TimeLimit { get; set; }
    public DateTime? RealStartTime { get; set; }
    public DateTime? RealEndTime { get; set; }
    public string Position { get; set; }
    public string Auditor { get; set; }
    /// <summary>
    /// Device fields are flat here, whereas the create input nests them in a DeviceDto;
    /// Order.SetDevice stores the same four values plus an asset id that this read model does not
    /// expose.
    /// </summary>
    public Guid? DeviceId { get; set; }
    public string DeviceCode { get; set; }
    public string DeviceName { get; set; }
    public DateTime? FaultTime { get; set; }
    public Guid? SourceId { get; set; }
    public string SourceName { get; set; }
    public Guid? DynamicFormId { get; set; }
    public Guid? DynamicFormInstanceId { get; set; }
    public DateTime CreationTime { get; set; }
    public Guid? CreatorId { get; set; }
    public MappedUser Creator { get; set; }
    public List<string> Tags { get; set; } = new();
    public List<string> FileTokens { get; set; } = new();
    public List<UserDto> DutyUsers { get; set; } = new();
    /// <summary>
    /// Each entry pairs a helper user with the duty user named by DutyUserId, so one duty user can
    /// appear with several helpers.
    /// </summary>
    public List<DutyWithUserDto> DutyWithUsers { get; set; } = new();
    public List<UserDto> CopyToUsers { get; set; } = new();
    public List<OrderLogDto> OrderLogs { get; set; } = new();
    /// <summary>
    /// One process per duty user, each nesting its transfers and their records as OrderProcessDto
    /// shows.
    /// </summary>
    public List<OrderProcessDto> Processes { get; set; } = new();
    public List<OrderExtraFormDto> ExtraForms { get; set; } = new();
    public List<OrderCompleteTodoDto> CompleteTodos { get; set; } = new();
    public List<OrderTodoDto> Todos { get; set; } = new();
    public List<OrderKnowledgeAttachmentDto> Articles { get; set; } = new();
    public List<OrderSparePartDto> SpareParts { get; set; } = new();
}

/// <summary>
/// Input for creating an order. The user lists, SupplementRecords, Tags and FileTokens start empty;
/// Articles, ExtraForms, LinkTodos and FormDatas are not initialized and stay null unless the
/// caller sends them.
/// </summary>
public class CreateWorkOrderDto
{
    public string CreateToken { get; set; }
    public string Title { get; set; }
    public Guid? CategoryId { get; set; }
    public string Description { get; set; }
    public string Contacts { get; set; }
    public string ContactNumber { get; set; }
    public string ContactType { get; set; }
    public bool Preferential { get; set; }
    /// <summary>
    /// Defaults to an empty string, not null, when the caller omits it.
    /// </summary>
    public string SeverityLevel { get; set; } = "";
    public bool IsSupplement { get; set; }
    public bool Paused { get; set; }
    public Guid? OrganizationUnitId { get; set; }
    public Guid? DutyOrganizationUnitId { get; set; }
    /// <summary>
    /// Duty users are given by id and optional organization unit only; no names are sent in.
    /// </summary>
    public List<WithUserIdDto> DutyUsers { get; set; } = new();
    public List<WithUserIdDto> CopyToUsers { get; set; } = new();
    public List<SupplementRecordDto> SupplementRecords { get; set; } = new();
    public List<CreateOrderKnowledgeAttachmentDto> Articles { get; set; }
    public string Position { get; set; }
    /// <summary>
    /// Either a known device Id or a free-text code and name, as DeviceDto describes.
    /// </summary>
    public DeviceDto Device { get; set; }
    public DateTime? PlanStartTime { get; set; }
    /// <summary>
    /// Order.SetPlanStartTime stores this reason together with the start time in one call.
    /// </summary>
    public string PlanStartTimeReason { get; set; }
    public DateTime? PlanEndTime { get; set; }
    public int? TimeLimit { get; set; }
    public Guid? SourceId { get; set; }
    public string SourceName { get; set; }
    public List<CreateOrderExtraFormDto> ExtraForms { get; set; }
    /// <summary>
    /// Order.SetBusiness takes a non-nullable type and the key in one call, so the two are stored
    /// together.
    /// </summary>
    public int? BusinessType { get; set; }
    public string BusinessKey { get; set; }
    /// <summary>
    /// The same shape as OrderCompleteTodoDto without the Completed flag.
    /// </summary>
    public List<OrderLinkTodoDto> LinkTodos { get; set; }
    public string Auditor { get; set; }
    public List<string> Tags { get; set; } = new();
    public List<string> FileTokens { get; set; } = new();
    public DateTime? RealStartTime { get; set; }
    public DateTime? RealEndTime { get; set; }
    public Guid? DynamicFormId { get; set; }
    public List<OrderFormDataDto> FormDatas { get; set; }
}

/// <summary>
/// Update input for an order. Preferential is nullable here, unlike the create input's bool, so an
/// update can leave it unset. Tags and CopyToUsers start empty; FormDatas may be null.
/// </summary>
public class UpdateWorkOrderDto
{
    public string Description { get; set; }
    public string Contacts { get; set; }
    public string ContactNumber { get; set; }
    public bool? Preferential { get; set; }
    public DateTime? PlanStartTime { get; set; }
    public DateTime? PlanEndTime { get; set; }
    public int? TimeLimit { get; set; }
    public string SeverityLevel { get; set; }
    public string Position { get; set; }
    public List<string> Tags { get; set; } = new();
    public List<WithUserIdDto> CopyToUsers { get; set; } = new();
    public string Auditor { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? DynamicFormId { get; set; }
    public List<OrderFormDataDto> FormDatas { get; set; }
}

/// <summary>A back-filled process record of a duty user, given when the order is created.</summary>
public class SupplementRecordDto
{
    public Guid DutyUserId { get; set; }
    public string Text { get; set; }
    public string ProcessInfo { get; set; }
    public string FileToken { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? FinishTime { get; set; }
    /// <summary>
    /// Helpers of this record's duty user, by id and optional organization unit.
    /// </summary>
    public List<WithUserIdDto> DutyWithUsers { get; set; } = new();
    /// <summary>
    /// Untyped values keyed by name, unlike the string-to-string map of OrderFormDataDto.
    /// </summary>
    public Dictionary<string, object> ExtraProperties { get; set; } = new();
    public List<string> Tags { get; set; } = new();
}

/// <summary>
/// One named field value, sent alongside DynamicFormId in the create and update inputs.
/// </summary>
public class OrderFormDataDto
{
    public string Name { get; set; }
    public string Value { get; set; }
    public Dictionary<string, string> ExtraProperties { get; set; } = new();
}

public class CreateOrderKnowledgeAttachmentDto { public Guid ArticleId { get; set; } public string ArticleTitle { get; set; } }
/// <summary>
/// Names a form definition by FormId; the order itself keeps a form instance id, as
/// Order.AddExtraForm and OrderExtraFormDto show.
/// </summary>
public class CreateOrderExtraFormDto
{
    public Guid FormId { get; set; }
    public string Name { get; set; }
    public bool NeedAudit { get; set; }
    public bool Necessary { get; set; }
}
public class OrderLinkTodoDto { public Guid TodoItemId { get; set; } public string Title { get; set; } public Guid? OrderProcessRecordId { get; set; } }

/// <summary>
/// Paging and sorting come from the ABP base type (SkipCount, MaxResultCount, Sorting); the fields
/// here are optional filters.
/// </summary>
public class OrderListRequestDto : PagedAndSortedResultRequestDto
{
    public Guid? UserId { get; set; }
    public Guid? OrganizationUnitId { get; set; }
    /// <summary>
    /// A list of units alongside the single OrganizationUnitId; IncludeChildOrgs is a plain flag
    /// that defaults to false.
    /// </summary>
    public List<Guid> OrganizationUnitIds { get; set; }
    public bool IncludeChildOrgs { get; set; }
    public string Filter { get; set; }
    public bool? IsDeferred { get; set; }
    public Guid? CategoryId { get; set; }
    public bool? IsSupplement { get; set; }
}
/// <summary>
/// These three add no fields; they give each personal list method of IOrderAppService its own
/// request type.
/// </summary>
public class GetByCreatorRequestDto : OrderListRequestDto { }
public class GetPendingRequestDto : OrderListRequestDto { }
public class GetProcessingRequestDto : OrderListRequestDto { }

public class OrderStatusDto
{
    public OrderStatus Code { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Lets an OrderStatus be assigned wherever an OrderStatusDto is expected; for example
    /// OrderStatus.Completed becomes Code 5 and Name "Completed". For a value that has an alias,
    /// such as Created and Pending, .NET does not specify which of the names ToString returns.
    /// </summary>
    public static implicit operator OrderStatusDto(OrderStatus s) => new() { Code = s, Name = s.ToString() };
}

/// <summary>An order that has the given order as its source (or a child of the source tree).</summary>
public class SourceDto
{
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; }
    /// <summary>
    /// Can be assigned straight from an OrderStatus through the implicit conversion of
    /// OrderStatusDto.
    /// </summary>
    public OrderStatusDto Status { get; set; }
    public bool IsSource { get; set; }
    public bool IsCanCreateOrder { get; set; }
}

/// <summary>
/// One entry in an order's log; Operator holds the acting user's id and OperatorUser the mapped
/// user details.
/// </summary>
public class OrderLogDto : EntityDto<Guid>
{
    public Guid OrderId { get; set; }
    public Guid Operator { get; set; }
    public MappedUser OperatorUser { get; set; }
    /// <summary>
    /// Spans the plain edits (codes 0 to 4) and the workflow events (codes 10 to 13) of
    /// OrderLogTypes.
    /// </summary>
    public OrderLogTypes Type { get; set; }
    public string Message { get; set; }
    public string Remark { get; set; }
    public string ProcessInstanceId { get; set; }
    public DateTime CreationTime { get; set; }
}

public class OrderCompleteTodoDto
{
    public Guid TodoItemId { get; set; }
    public string Title { get; set; }
    public Guid? OrderProcessRecordId { get; set; }
    public bool Completed { get; set; }
}
public class OrderTodoDto { public Guid TodoItemId { get; set; } public string Title { get; set; } }
public class OrderExtraFormDto
{
    /// <summary>
    /// The instance id, the same one Order.AddExtraForm stores.
    /// </summary>
    public Guid FormInstanceId { get; set; }
    public string Name { get; set; }
    public bool NeedAudit { get; set; }
    public bool Necessary { get; set; }
}
public class OrderKnowledgeAttachmentDto { public Guid ArticleId { get; set; } public string ArticleTitle { get; set; } }
/// <summary>A spare part as added to a process record, with its id and that record.</summary>
public class OrderSparePartDto : AddOrderSparePartDto
{
    /// <summary>
    /// Id of the stored spare-part entry, distinct from the inherited SparePartId.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Nullable, so a spare part can exist without a process record.
    /// </summary>
    public Guid? OrderProcessRecordId { get; set; }
}
public class ReturnVisitDto : EntityDto<Guid>
{
    public Guid OrderId { get; set; }
    public string Content { get; set; }
    public int Satisfaction { get; set; }
    public DateTime CreationTime { get; set; }
}

/// <summary>Published when an order changes; CurrentHandlers is set by the publisher.</summary>
public class OrderChangedEto
{
    /// <summary>
    /// TenantId matches Order.TenantId, so a consumer can scope the event to a tenant.
    /// </summary>
    public Guid Id { get; set; }
    public Guid? TenantId { get; set; }
    public string Code { get; set; }
    public string Title { get; set; }
    public OrderStatus Status { get; set; }
    /// <summary>
    /// Starts empty, so an event published without handlers carries an empty list rather than null.
    /// </summary>
    public List<Guid> CurrentHandlers { get; set; } = new();
}

/// <summary>
/// Input of IOrderLookupAppService.NotificationAsync: the users to notify and the order ids, both
/// starting empty.
/// </summary>
public class WorkOrderNotificationInput { public List<Guid> UserIds { get; set; } = new(); public List<Guid> Ids { get; set; } = new(); }
/// <summary>
/// Carries the same user and order id lists as the notification input, plus the tenant and the
/// sender's name.
/// </summary>
public class WorkOrderRemindEventData
{
    public Guid? TenantId { get; set; }
    public string SendUserName { get; set; }
    public List<Guid> UserIds { get; set; } = new();
    public List<Guid> Ids { get; set; } = new();
}

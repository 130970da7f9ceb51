using Jalrinix.AbpFlowable.Flowables;
using Jalrinix.WorkOrder.Orders;
using Jalrinix.WorkOrder.Users;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.WorkOrder.Processing
{
    public class OrderProcessDto : EntityDto<Guid>
    {
        public Guid OrderId { get; set; }
        /// <summary>
        /// Current processor id with its name and organization unit, all nullable.
        /// </summary>
        public Guid? CurrentProcessor { get; set; }
        public string CurrentProcessorName { get; set; }
        public Guid? CurrentProcessorOrganizationUnitId { get; set; }
        public string CurrentProcessorOrganizationUnitDisplay { get; set; }
        /// <summary>
        /// Per-process state from ProcessStatus, separate from the order's OrderStatus.
        /// </summary>
        public ProcessStatus ProcessStatus { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public List<OrderProcessExtraFormDto> ExtraForms { get; set; } = new();
        public List<OrderTransformDto> Transforms { get; set; } = new();
    }
    /// <summary>
    /// Besides the settings given when the form is bound (NeedAudit, Necessary), it tracks Audited,
    /// Submitted and Completed.
    /// </summary>
    public class OrderProcessExtraFormDto
    {
        public Guid FormInstanceId { get; set; }
        public string Name { get; set; }
        public bool NeedAudit { get; set; }
        public bool Necessary { get; set; }
        public bool Audited { get; set; }
        public bool Submitted { get; set; }
        public bool Completed { get; set; }
    }
    public class OrderTransformDto : EntityDto<Guid>
    {
        public Guid ProcessId { get; set; }
        /// <summary>
        /// Processor, NextProcessor and the next unit are all nullable.
        /// </summary>
        public Guid? Processor { get; set; }
        public Guid? NextProcessor { get; set; }
        public Guid? NextProcessorOrganizationUnitId { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? FinishTime { get; set; }
        public bool Viewed { get; set; }
        public DateTime CreationTime { get; set; }
        public List<ProcessOrderRecordDto> Records { get; set; } = new();
    }
    public class ProcessOrderRecordDto : EntityDto<Guid>
    {
        public Guid OrderId { get; set; }
        /// <summary>
        /// Nullable, so a record can belong to the order without a process.
        /// </summary>
        public Guid? ProcessId { get; set; }
        public Guid UserId { get; set; }
        public OrderProcessRecordType Type { get; set; }
        /// <summary>
        /// Nullable and separate from Type, which gives the record's kind from
        /// OrderProcessRecordType.
        /// </summary>
        public ProcessOrderConsts.ProcessType? ProcessType { get; set; }
        public string Text { get; set; }
        public string ProcessInfo { get; set; }
        public string Remark { get; set; }
        public string FileToken { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? FinishTime { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public Guid? NextProcessor { get; set; }
        public Guid? NextProcessorOrganizationUnitId { get; set; }
        public DateTime CreationTime { get; set; }
        public List<string> Tags { get; set; } = new();
        public List<OrderCompleteTodoDto> CompleteTodos { get; set; } = new();
        public List<OrderSparePartDto> SpareParts { get; set; } = new();
    }

    /// <summary>
    /// Names the order and process; both ReadOrderAsync and ProcessingOrderAsync take it.
    /// </summary>
    public class ProcessingStatus { public Guid OrderId { get; set; } public Guid ProcessId { get; set; } public DateTime? StartTime { get; set; } }
    /// <summary>
    /// Input of ReplyOrderAsync, which returns a ProcessOrderRecordDto.
    /// </summary>
    public class ReplyOrderInput
    {
        public Guid OrderId { get; set; }
        public Guid ProcessId { get; set; }
        public DateTime? RealStartTime { get; set; }
        public string Text { get; set; }
        public string ProcessInfo { get; set; }
        public string FileToken { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? FinishTime { get; set; }
        public List<WithUserIdDto> DutyWithUsers { get; set; } = new();
        /// <summary>
        /// Untyped values keyed by name, as in SupplementRecordDto.
        /// </summary>
        public Dictionary<string, object> ExtraProperties { get; set; } = new();
        /// <summary>
        /// Tags, Articles and SpareParts are not initialized and stay null when omitted, unlike the
        /// two lists above.
        /// </summary>
        public List<string> Tags { get; set; }
        public List<CreateOrderKnowledgeAttachmentDto> Articles { get; set; }
        public List<AddOrderSparePartDto> SpareParts { get; set; }
    }
    /// <summary>
    /// A spare part to add: its SparePartId, display fields, a count, and an optional entity given
    /// by id, type name and name.
    /// </summary>
    public class AddOrderSparePartDto
    {
        public Guid SparePartId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        /// <summary>
        /// A plain int; no range is enforced here.
        /// </summary>
        public int Count { get; set; }
        public string Specification { get; set; }
        public string Unit { get; set; }
        public Guid? EntityId { get; set; }
        public string EntityTypeName { get; set; }
        public string EntityName { get; set; }
    }
    public class ProcessOrderInput
    {
        public Guid OrderId { get; set; }
        public Guid ProcessId { get; set; }
        /// <summary>
        /// One of Transform (0), Complete (1) or Close (2); the next processor and its unit are
        /// nullable, so a call can leave them unset.
        /// </summary>
        public ProcessOrderConsts.ProcessType ProcessType { get; set; }
        public Guid? OrganizationUnitId { get; set; }
        public Guid? NextProcessor { get; set; }
        public Guid? NextProcessorOrganizationUnitId { get; set; }
        public List<Guid> Together { get; set; } = new();
        public DateTime? StartTime { get; set; }
        public DateTime? FinishTime { get; set; }
        public string Remark { get; set; }
        public string FileToken { get; set; }
        public List<WithUserIdDto> DutyWithUsers { get; set; } = new();
        public List<string> ProcessTags { get; set; }
        public List<OrderLinkTodoDto> Todos { get; set; }
        public List<CreateOrderKnowledgeAttachmentDto> Articles { get; set; }
    }
    /// <summary>
    /// Input of ReassignOrderAsync; unlike in ProcessOrderInput, NextProcessor is not nullable
    /// here.
    /// </summary>
    public class ReassignOrderDto
    {
        public Guid OrderId { get; set; }
        public Guid ProcessId { get; set; }
        public Guid NextProcessor { get; set; }
        public Guid? NextProcessorOrganizationUnitId { get; set; }
    }
    /// <summary>
    /// DTO form of the pause call; PauseOrderAsync takes the same values as parameters plus an
    /// optional user id.
    /// </summary>
    public class PauseOrderProcessDto { public Guid OrderId { get; set; } public Guid OrderProcessId { get; set; } public string Remark { get; set; } }
    /// <summary>
    /// Binds a form definition by FormId to a process, whereas the process's form list identifies
    /// forms by FormInstanceId.
    /// </summary>
    public class CreateOrderProcessExtraFormDto
    {
        public Guid ProcessId { get; set; }
        public Guid FormId { get; set; }
        public string Name { get; set; }
        public bool NeedAudit { get; set; }
        public bool Necessary { get; set; }
    }
    /// <summary>
    /// Audited and Submitted are nullable, so an update can carry either flag alone.
    /// </summary>
    public class UpdateOrderProcessExtraFormDto
    {
        public Guid ProcessId { get; set; }
        public Guid FormInstanceId { get; set; }
        public bool? Audited { get; set; }
        public bool? Submitted { get; set; }
    }
    public class GetRecordsInput : PagedResultRequestDto
    {
        /// <summary>
        /// RecordType defaults to All, the value 0.
        /// </summary>
        public enum RecordTypeEnum { All, Send, Return }
        public RecordTypeEnum RecordType { get; set; }
        public Guid OrderId { get; set; }
        /// <summary>
        /// ProcessId is nullable and Tags may be null, so a request can leave either unset.
        /// </summary>
        public Guid? ProcessId { get; set; }
        public List<string> Tags { get; set; }
    }
    public class OrderUserLocationEto { public Guid OrderId { get; set; } public Guid? TenantId { get; set; } }

    /// <summary>Handling of an order's processes: read, start, reply, transfer/complete/close, reassign, pause, forms.</summary>
    public interface IOrderProcessAppService : IApplicationService
    {
        Task ReadOrderAsync(ProcessingStatus input);
        Task ProcessingOrderAsync(ProcessingStatus input);
        Task<ProcessOrderRecordDto> ReplyOrderAsync(ReplyOrderInput input);
        Task<ProcessOrderRecordDto> ProcessAsync(ProcessOrderInput input);
        Task FaultAnalysisWorkflowCallbackAsync(FaultAnalyze.Dtos.FaultAnalysisWorkflowCallbackDto input);
        Task<PagedResultDto<ProcessOrderRecordDto>> GetRecordsAsync(GetRecordsInput input);
        Task ReassignOrderAsync(ReassignOrderDto input);
        Task PauseAsync(PauseOrderProcessDto input);
        Task PauseOrderAsync(Guid workOrderId, Guid orderProcessId, string remark, Guid? userId = null);
        /// <summary>
        /// Takes only the process id, without the order id the pause calls take.
        /// </summary>
        Task RestartAsync(Guid orderProcessId);
        Task BindFormAsync(CreateOrderProcessExtraFormDto input);
        Task UpdateExtraFormAsync(UpdateOrderProcessExtraFormDto input);
    }
}

namespace Jalrinix.WorkOrder.FaultAnalyze.Dtos
{
    /// <summary>
    /// A string business id with the workflow process instance's result.
    /// </summary>
    public class FaultAnalysisWorkflowCallbackDto { public string BusinessId { get; set; } public ProcessInstanceResult Result { get; set; } }
}

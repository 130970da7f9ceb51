using Jalrinix.WorkOrder.Orders;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace Jalrinix.WorkOrder.Orders
{
    /// <summary>Work orders: create, update, close, read, the personal lists and the source tree.</summary>
    public interface IOrderAppService : IApplicationService
    {
        Task<WorkOrderDto> CreateAsync(CreateWorkOrderDto input);
        Task<WorkOrderDto> UpdateAsync(Guid id, UpdateWorkOrderDto input);
        Task DeleteAsync(Guid id);
        Task<WorkOrderDto> GetAsync(Guid id);
        Task<WorkOrderDto> GetByCodeAsync(string code);
        Task<List<SourceDto>> GetSourceAsync(Guid sourceId);
        Task<List<SourceDto>> GetSourceMultiLevelAsync(Guid sourceId);
        Task<List<WorkOrderDto>> GetListbyIds(params Guid[] ids);
        Task<PagedResultDto<WorkOrderDto>> GetListByCreatorAsync(GetByCreatorRequestDto input);
        Task<PagedResultDto<WorkOrderDto>> GetListByPendingAsync(GetPendingRequestDto input);
        Task<PagedResultDto<WorkOrderDto>> GetListByProcessingAsync(GetProcessingRequestDto input);
        Task<bool> IsCreateByChildOrderAsync(Guid sourceId, List<Guid> childIds, Guid? excludeOrderId);
    }

    /// <summary>Order lookup by code and reminders to users.</summary>
    public interface IOrderLookupAppService : IApplicationService
    {
        Task<WorkOrderDto> GetByCodeAsync(string code);
        Task NotificationAsync(WorkOrderNotificationInput input);
    }
}

namespace Jalrinix.WorkOrder.AssetAndDevices.Dtos.Devices
{
    /// <summary>The device of a new order: a known device (Id) or free text (code, name).</summary>
    public class DeviceDto
    {
        public Guid? Id { get; set; }
        public string DeviceCode { get; set; }
        public string DeviceName { get; set; }
        public DateTime? FaultTime { get; set; }
    }
}

namespace Jalrinix.WorkOrder.Extensions
{
    public class ChildObjDto<T>
    {
        public T Id { get; set; }
        public string Code { get; set; }
        public OrderStatus Status { get; set; }
    }

    /// <summary>Order extensions: the child orders of a source order.</summary>
    public interface IOrderExtensionService
    {
        Task<List<ChildObjDto<Guid>>> GetChildsBySourceIdAsync(Guid sourceId);
    }
}

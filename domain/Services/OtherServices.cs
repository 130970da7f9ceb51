/*
 * Small domain services: a device lookup by either of two ids, an ESC pusher with no members, and
 * an extension service that lists the orders derived from a source id as child summaries.
 */
using Jalrinix.WorkOrder.Orders;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.WorkOrder.AssetAndDevices
{
    public interface IAssetAndDeviceManager
    {
        /// <summary>The device row whose Id or DeviceId is the id, or null.</summary>
        Task<Device> FindAsync(Guid id);
    }

    public class AssetAndDeviceManager : IAssetAndDeviceManager, ITransientDependency
    {
        private readonly IRepository<Device, Guid> _deviceRepository;

        public AssetAndDeviceManager(IRepository<Device, Guid> deviceRepository) => _deviceRepository = deviceRepository;

        /// <summary>
        /// Matches either key in one query and takes the first row; if one device's Id equals
        /// another's DeviceId, the query does not fix which one comes back.
        /// </summary>
        public async Task<Device> FindAsync(Guid id) =>
            await (await _deviceRepository.GetQueryableAsync()).FirstOrDefaultAsync(x => x.Id == id || x.DeviceId == id);
    }
}

namespace Jalrinix.WorkOrder.WorkOrderEscPush
{
    /// <summary>Pushes orders to the ESC system; nothing is pushed here.</summary>
    public interface IWorkOrderEscPusher { }

    public class WorkOrderEscPusher : IWorkOrderEscPusher, ITransientDependency { }
}

namespace Jalrinix.WorkOrder.Extensions
{
    /// <summary>
    /// Each child summary carries only the order's id, code and status.
    /// </summary>
    public class OrderExtensionService : IOrderExtensionService, ITransientDependency
    {
        private readonly IOrderRepository _orderRepository;

        public OrderExtensionService(IOrderRepository orderRepository) => _orderRepository = orderRepository;

        /// <summary>The orders whose source is the given id.</summary>
        public async Task<List<ChildObjDto<Guid>>> GetChildsBySourceIdAsync(Guid sourceId) =>
            (await _orderRepository.GetListbySourceAsync(sourceId)).Select(x => new ChildObjDto<Guid> { Id = x.Id, Code = x.Code, Status = x.Status }).ToList();
    }
}

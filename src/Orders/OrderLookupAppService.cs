/*
 * Looks up orders by code and sends reminders. GetByCodeAsync maps the repository result to
 * WorkOrderDto. NotificationAsync publishes a WorkOrderRemindEventData on the local event bus,
 * carrying the current tenant, the caller's full name, and the input's user and order ids.
 */
using System.Threading.Tasks;
using Jalrinix.AbpExtensions.Users.Extensions;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Uow;

namespace Jalrinix.WorkOrder.Orders;

public class OrderLookupAppService : WorkOrderAppService, IOrderLookupAppService
{
    public ILocalEventBus LocalEventBus { get; private set; }

    private readonly IOrderRepository _orderRepository;

    public OrderLookupAppService(ILocalEventBus localEventBus, IOrderRepository orderRepository)
    {
        LocalEventBus = localEventBus;
        _orderRepository = orderRepository;
    }

    public async Task<WorkOrderDto> GetByCodeAsync(string code)
    {
        Order  order = await _orderRepository.FindByCodeAsync(code);
        return ObjectMapper.Map<Order, WorkOrderDto>(order);
    }

    /// <summary>
    /// The method is virtual so that ABP's interception can apply the UnitOfWork attribute around
    /// the publish.
    /// </summary>
    [UnitOfWork]
    public virtual async Task NotificationAsync(WorkOrderNotificationInput input)
    {
        await LocalEventBus.PublishAsync(new WorkOrderRemindEventData()
        {
            TenantId = CurrentTenant.Id,
            SendUserName = CurrentUser.GetFullName(),
            UserIds = input.UserIds,
            Ids = input.Ids
        });
    }
}

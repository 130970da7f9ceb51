/*
 * Records order events as OrderLog rows: each call builds one entry with a fresh id, the order,
 * the acting user, a log type, a message, an optional workflow instance id and the current tenant,
 * and inserts it through the log repository.
 */
using Volo.Abp.Domain.Services;

namespace Jalrinix.WorkOrder.Orders;

public interface IOrderLogManager
{
    Task LogAsync(Guid orderId, Guid userId, OrderLogTypes type, string message, string processInstanceId = null);
    Task ReassignOrderLogAsync(Guid orderId, Guid userId);
}

/// <summary>Writes an order's log; read back by <see cref="IOrderLogRepository.GetListAllAsync"/>.</summary>
public class OrderLogManager : DomainService, IOrderLogManager
{
    private readonly IOrderLogRepository _orderLogRepository;

    public OrderLogManager(IOrderLogRepository orderLogRepository) => _orderLogRepository = orderLogRepository;

    public async Task LogAsync(Guid orderId, Guid userId, OrderLogTypes type, string message, string processInstanceId = null) =>
        await _orderLogRepository.InsertAsync(new OrderLog(GuidGenerator.Create(), orderId, userId, type, message,
            processInstanceId, CurrentTenant.Id));

    /// <summary>
    /// A reassignment entry carries a fixed message and no process instance id.
    /// </summary>
    public Task ReassignOrderLogAsync(Guid orderId, Guid userId) =>
        LogAsync(orderId, userId, OrderLogTypes.Reassign, "调整了工单处理人");
}

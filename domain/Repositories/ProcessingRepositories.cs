/*
 * Repository contracts for an order's processing data: the per-user processes, the step records
 * filtered by type and tag, the hand-overs between processors, and the pause records.
 */
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.WorkOrder.Processing;

public interface IOrderProcessRepository : IRepository<OrderProcess, Guid>
{
    /// <summary>
    /// OrderManager and OrderProcessManager load all of an order's processes through this and
    /// filter them in memory by current processor.
    /// </summary>
    Task<List<OrderProcess>> GetListAsync(Guid orderId);
    /// <summary>The processes of the order other than the given one.</summary>
    Task<List<OrderProcess>> GetOthersAsync(Guid orderId, Guid processId);
    /// <summary>The process of the order, or null.</summary>
    Task<OrderProcess> GetAsync(Guid orderId, Guid processId);
}

public interface IOrderProcessRecordRepository : IRepository<OrderProcessRecord, Guid>
{
    Task<List<OrderProcessRecord>> GetListbyOrderAsync(Guid orderId);
    /// <summary>
    /// Count and list take the same filters, and the list adds optional paging.
    /// </summary>
    Task<List<OrderProcessRecord>> GetListAsync(Guid? orderId, Guid? processId, OrderProcessRecordType[] types,
        IEnumerable<string> tags, int? maxResultCount = null, int? skipCount = null);
    Task<long> GetCountAsync(Guid? orderId, Guid? processId, OrderProcessRecordType[] types, IEnumerable<string> tags);
}

public interface IOrderTransformationRepository : IRepository<OrderTransformation, Guid>
{
    Task<List<OrderTransformation>> GetListbyOrderAsync(Guid orderId);
    /// <summary>The latest hand-over of the process, or null.</summary>
    Task<OrderTransformation> GetLastAsync(Guid processId);
}

public interface IOrderPauseRecordRepository : IRepository<OrderPauseRecord, Guid>
{
    Task<OrderPauseRecord> GetLastPauseRecordAsync(Guid orderId, Guid processId);
}

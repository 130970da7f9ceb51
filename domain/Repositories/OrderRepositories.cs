/*
 * Data-access contracts for orders and their logs. The writable repository finds orders by id,
 * code, creation token or source and pages filtered lists, the read-only one counts orders in a
 * time range or by status and device, and the log repository returns an order's full log.
 */
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.WorkOrder.Orders;

public interface IOrderRepository : IRepository<Order, Guid>
{
    Task<Order> FindDetailsAsync(Guid id, bool includeDetails = true);
    /// <summary>
    /// OrderManager.CreateAsync calls this with includeDetails false only to test whether a code is
    /// taken.
    /// </summary>
    Task<Order> FindByCodeAsync(string code, bool includeDetails = true);
    Task<Order> FindByCreateTokenAsync(string createToken);
    Task<List<Order>> GetListbySourceAsync(Guid sourceId);
    Task<List<Order>> GetListbyIdsAsync(bool includeDetails, params Guid[] ids);
    /// <summary>
    /// Takes the same filters as GetListAsync, so a count can go with a page of results.
    /// </summary>
    Task<long> GetCountAsync(string filter = null, IEnumerable<Guid> pendingIds = null, Guid? categoryId = null,
        Guid? creatorId = null, Guid? pendingAssignee = null, bool? isDeferred = null, bool? isSupplement = null, Guid? processingAssignee = null);
    Task<List<Order>> GetListAsync(string filter = null, IEnumerable<Guid> pendingIds = null, Guid? categoryId = null,
        Guid? creatorId = null, Guid? pendingAssignee = null, bool? isDeferred = null, bool? isSupplement = null,
        bool orderByNewColumn = false, int? maxResultCount = null, int? skipCount = null, string sorting = null,
        Guid? processingAssignee = null);
}

/// <summary>Counts orders for titles and statistics.</summary>
public interface IOrderReadOnlyRepository : IRepository<Order, Guid>
{
    Task<long> GetCountAsync(DateTime begin, DateTime end);
    Task<long> GetCountAsync(DateTime? begin, DateTime? end, OrderStatus status, Guid? deviceId);
}

public interface IOrderLogRepository : IRepository<OrderLog, Guid>
{
    Task<List<OrderLog>> GetListAllAsync(Guid orderId);
}

/*
 * Implements the module's repositories on top of ABP's EfCoreRepository and WorkOrderDbContext.
 * Each repository starts from the plain DbSet (Query), and where an entity has child rows it
 * overrides IncludeDetails so that list and find methods can load them, while every count method
 * here leaves the includes out. Orders, process records and categories each share a private Filter
 * between their list and count methods, so a total always matches the rows that could be listed.
 * Page applies the optional skip and take after sorting, and sort strings are parsed by
 * System.Linq.Dynamic.Core.
 */
using System.Linq.Dynamic.Core;
using Jalrinix.DynamicForm.Forms;
using Jalrinix.WorkOrder.Categories;
using Jalrinix.WorkOrder.Orders;
using Jalrinix.WorkOrder.Processing;
using Jalrinix.WorkOrder.ReturnVisits;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;

namespace Jalrinix.WorkOrder.EntityFrameworkCore;

/// <summary>Base of this module's repositories over <see cref="WorkOrderDbContext"/>.</summary>
public abstract class WorkOrderRepository<TEntity>
    : EfCoreRepository<WorkOrderDbContext, TEntity, Guid>, ITransientDependency where TEntity : class, IEntity<Guid>
{
    protected WorkOrderRepository(WorkOrderDbContext dbContext) : base(dbContext) { }
    protected IQueryable<TEntity> Query => DbContext.Set<TEntity>();

    /// <summary>
    /// Null or non-positive values are ignored: skipCount 20 with maxResultCount 10 returns rows 21
    /// to 30, while maxResultCount null or 0 returns everything after the skip.
    /// </summary>
    protected static IQueryable<T> Page<T>(IQueryable<T> query, int? skipCount, int? maxResultCount)
    {
        if (skipCount > 0) query = query.Skip(skipCount.Value);
        return maxResultCount > 0 ? query.Take(maxResultCount.Value) : query;
    }
}

public class EfCoreOrderRepository : WorkOrderRepository<Order>, IOrderRepository
{
    public EfCoreOrderRepository(WorkOrderDbContext dbContext) : base(dbContext) { }
    /// <summary>
    /// The statuses the isDeferred filter treats as finished, so such orders never count as
    /// overdue.
    /// </summary>
    private static readonly OrderStatus[] Finished = [OrderStatus.Completed, OrderStatus.Done, OrderStatus.Close, OrderStatus.closed];

    /// <summary>
    /// AsSplitQuery sends one SQL query per included collection instead of a single join that would
    /// multiply rows across the ten child collections.
    /// </summary>
    public override IQueryable<Order> IncludeDetails(IQueryable<Order> queryable) => queryable
        .Include(x => x.Tags).ThenInclude(x => x.Tag).Include(x => x.Attachments).Include(x => x.DutyUsers)
        .Include(x => x.DutyWithUsers).Include(x => x.CopyToUsers).Include(x => x.CompleteTodos).Include(x => x.Todos)
        .Include(x => x.ExtraForms).Include(x => x.Articles).Include(x => x.SpareParts).AsSplitQuery();

    private IQueryable<Order> Details(bool includeDetails) => includeDetails ? IncludeDetails(Query) : Query;

    /// <summary>
    /// Delegates to the base FindAsync with the includeDetails flag and returns null when no order
    /// has the id.
    /// </summary>
    public Task<Order> FindDetailsAsync(Guid id, bool includeDetails = true) => FindAsync(id, includeDetails);

    public Task<Order> FindByCodeAsync(string code, bool includeDetails = true) =>
        Details(includeDetails).FirstOrDefaultAsync(x => x.Code == code);

    /// <summary>
    /// Picks the newest order when several share the token.
    /// </summary>
    public Task<Order> FindByCreateTokenAsync(string createToken) =>
        Query.Where(x => x.CreateToken == createToken).OrderByDescending(x => x.CreationTime).FirstOrDefaultAsync();

    /// <summary>
    /// Returns the orders of one source oldest first.
    /// </summary>
    public Task<List<Order>> GetListbySourceAsync(Guid sourceId) =>
        Query.Where(x => x.SourceId == sourceId).OrderBy(x => x.CreationTime).ToListAsync();

    /// <summary>
    /// The ids become an IN list; an empty array returns an empty list, and repeated ids do not
    /// repeat rows.
    /// </summary>
    public Task<List<Order>> GetListbyIdsAsync(bool includeDetails, params Guid[] ids) =>
        Details(includeDetails).Where(x => ids.Contains(x.Id)).ToListAsync();

    /// <summary>
    /// Runs the same Filter as GetListAsync but without the includes, so the count matches the
    /// unpaged list.
    /// </summary>
    public Task<long> GetCountAsync(string filter = null, IEnumerable<Guid> pendingIds = null, Guid? categoryId = null,
        Guid? creatorId = null, Guid? pendingAssignee = null, bool? isDeferred = null, bool? isSupplement = null, Guid? processingAssignee = null) =>
        Filter(Query, filter, pendingIds, categoryId, creatorId, pendingAssignee, isDeferred, isSupplement, processingAssignee).LongCountAsync();

    public Task<List<Order>> GetListAsync(string filter = null, IEnumerable<Guid> pendingIds = null, Guid? categoryId = null,
        Guid? creatorId = null, Guid? pendingAssignee = null, bool? isDeferred = null, bool? isSupplement = null,
        bool orderByNewColumn = false, int? maxResultCount = null, int? skipCount = null, string sorting = null,
        Guid? processingAssignee = null)
    {
        var query = Filter(IncludeDetails(Query), filter, pendingIds, categoryId, creatorId, pendingAssignee, isDeferred, isSupplement, processingAssignee);
        // A non-blank sorting string wins; otherwise orderByNewColumn chooses newest first, and
        // the default is oldest first.
        query = !sorting.IsNullOrWhiteSpace() ? query.OrderBy(sorting)
            : orderByNewColumn ? query.OrderByDescending(x => x.CreationTime) : query.OrderBy(x => x.CreationTime);
        return Page(query, skipCount, maxResultCount).ToListAsync();
    }

    /// <summary>The filters shared by the order lists and their counts.</summary>
    private IQueryable<Order> Filter(IQueryable<Order> query, string filter, IEnumerable<Guid> pendingIds, Guid? categoryId,
        Guid? creatorId, Guid? pendingAssignee, bool? isDeferred, bool? isSupplement, Guid? processingAssignee)
    {
        // Cast to Guid? so Contains compares against the nullable OrganizationUnitId column; when
        // this filter is used, orders with no organization unit are left out.
        var ouIds = pendingIds?.Select(x => (Guid?)x).ToList();
        // Captured once so both deferred filters compare against the same instant.
        var now = DateTime.Now;
        if (!filter.IsNullOrWhiteSpace())
            query = query.Where(x => x.Title.Contains(filter) || x.Code.Contains(filter) || x.Description.Contains(filter));
        // A null or empty list applies no organization-unit filter.
        if (ouIds?.Count > 0) query = query.Where(x => ouIds.Contains(x.OrganizationUnitId));
        if (categoryId != null) query = query.Where(x => x.CategoryId == categoryId);
        if (creatorId != null) query = query.Where(x => x.CreatorId == creatorId);
        // Matches at the process level: an order is pending for a user when any of its processes
        // has that user as current processor and is neither Completed nor Close.
        if (pendingAssignee != null)
            query = query.Where(x => DbContext.OrderProcesses.Any(p => p.OrderId == x.Id && p.CurrentProcessor == pendingAssignee
                && p.ProcessStatus != ProcessStatus.Completed && p.ProcessStatus != ProcessStatus.Close));
        if (processingAssignee != null)
            query = query.Where(x => DbContext.OrderProcesses.Any(p => p.OrderId == x.Id && p.CurrentProcessor == processingAssignee
                && p.ProcessStatus == ProcessStatus.Processing));
        // For example, with PlanEndTime yesterday, an order in Processing is deferred, the same
        // order in Done is not, and an order without PlanEndTime is never deferred.
        if (isDeferred == true) query = query.Where(x => x.PlanEndTime != null && x.PlanEndTime < now && !Finished.Contains(x.Status));
        // The exact complement of the true case, so the true and false lists together cover every
        // order.
        if (isDeferred == false) query = query.Where(x => x.PlanEndTime == null || x.PlanEndTime >= now || Finished.Contains(x.Status));
        if (isSupplement != null) query = query.Where(x => x.IsSupplement == isSupplement);
        return query;
    }
}

public class EfCoreOrderReadOnlyRepository : EfCoreOrderRepository, IOrderReadOnlyRepository
{
    public EfCoreOrderReadOnlyRepository(WorkOrderDbContext dbContext) : base(dbContext) { }
    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    public Task<long> GetCountAsync(DateTime begin, DateTime end) =>
        Query.LongCountAsync(x => x.CreationTime >= begin && x.CreationTime <= end);

    /// <summary>
    /// Null bounds or deviceId are skipped: (null, end, status, null) counts all orders with that
    /// status created up to end.
    /// </summary>
    public Task<long> GetCountAsync(DateTime? begin, DateTime? end, OrderStatus status, Guid? deviceId) =>
        Query.Where(x => x.Status == status).WhereIf(begin != null, x => x.CreationTime >= begin)
            .WhereIf(end != null, x => x.CreationTime <= end).WhereIf(deviceId != null, x => x.DeviceId == deviceId).LongCountAsync();
}

public class EfCoreOrderLogRepository : WorkOrderRepository<OrderLog>, IOrderLogRepository
{
    public EfCoreOrderLogRepository(WorkOrderDbContext dbContext) : base(dbContext) { }
    public Task<List<OrderLog>> GetListAllAsync(Guid orderId) =>
        Query.Where(x => x.OrderId == orderId).OrderBy(x => x.CreationTime).ToListAsync();
}

public class EfCoreOrderProcessRepository : WorkOrderRepository<OrderProcess>, IOrderProcessRepository
{
    public EfCoreOrderProcessRepository(WorkOrderDbContext dbContext) : base(dbContext) { }
    public override IQueryable<OrderProcess> IncludeDetails(IQueryable<OrderProcess> queryable) => queryable.Include(x => x.ExtraForms);

    public Task<List<OrderProcess>> GetListAsync(Guid orderId) =>
        IncludeDetails(Query).Where(x => x.OrderId == orderId).OrderBy(x => x.CreationTime).ToListAsync();

    public Task<List<OrderProcess>> GetOthersAsync(Guid orderId, Guid processId) =>
        IncludeDetails(Query).Where(x => x.OrderId == orderId && x.Id != processId).ToListAsync();

    /// <summary>
    /// Returns null when the process does not exist or belongs to another order.
    /// </summary>
    public Task<OrderProcess> GetAsync(Guid orderId, Guid processId) =>
        IncludeDetails(Query).FirstOrDefaultAsync(x => x.OrderId == orderId && x.Id == processId);
}

public class EfCoreOrderProcessRecordRepository : WorkOrderRepository<OrderProcessRecord>, IOrderProcessRecordRepository
{
    public EfCoreOrderProcessRecordRepository(WorkOrderDbContext dbContext) : base(dbContext) { }
    public override IQueryable<OrderProcessRecord> IncludeDetails(IQueryable<OrderProcessRecord> queryable) =>
        queryable.Include(x => x.Tags).Include(x => x.DutyWithUsers);

    public Task<List<OrderProcessRecord>> GetListbyOrderAsync(Guid orderId) =>
        IncludeDetails(Query).Where(x => x.OrderId == orderId).OrderBy(x => x.CreationTime).ToListAsync();

    /// <summary>
    /// Filters first, then orders newest first, then pages, so skipCount counts from the newest
    /// matching record.
    /// </summary>
    public Task<List<OrderProcessRecord>> GetListAsync(Guid? orderId, Guid? processId, OrderProcessRecordType[] types,
        IEnumerable<string> tags, int? maxResultCount = null, int? skipCount = null) =>
        Page(Filter(IncludeDetails(Query), orderId, processId, types, tags).OrderByDescending(x => x.CreationTime),
            skipCount, maxResultCount).ToListAsync();

    public Task<long> GetCountAsync(Guid? orderId, Guid? processId, OrderProcessRecordType[] types, IEnumerable<string> tags) =>
        Filter(Query, orderId, processId, types, tags).LongCountAsync();

    private static IQueryable<OrderProcessRecord> Filter(IQueryable<OrderProcessRecord> query, Guid? orderId, Guid? processId,
        OrderProcessRecordType[] types, IEnumerable<string> tags)
    {
        // Blank tags are dropped, so a list of only blank strings applies no tag filter.
        var tagList = tags?.Where(x => !x.IsNullOrWhiteSpace()).ToList();
        // Guid.Empty is treated like null; with several tags a record matches when any one of them
        // is among its tags.
        return query.WhereIf(orderId != null && orderId != Guid.Empty, x => x.OrderId == orderId)
            .WhereIf(processId != null && processId != Guid.Empty, x => x.ProcessId == processId)
            .WhereIf(types?.Length > 0, x => types.Contains(x.Type))
            .WhereIf(tagList?.Count > 0, x => x.Tags.Any(t => tagList.Contains(t.Tag)));
    }
}

public class EfCoreOrderTransformationRepository : WorkOrderRepository<OrderTransformation>, IOrderTransformationRepository
{
    public EfCoreOrderTransformationRepository(WorkOrderDbContext dbContext) : base(dbContext) { }
    public Task<List<OrderTransformation>> GetListbyOrderAsync(Guid orderId) =>
        Query.Where(x => x.OrderId == orderId).OrderBy(x => x.CreationTime).ToListAsync();

    /// <summary>
    /// The latest hand-over of the process by creation time, or null when there is none.
    /// </summary>
    public Task<OrderTransformation> GetLastAsync(Guid processId) =>
        Query.Where(x => x.ProcessId == processId).OrderByDescending(x => x.CreationTime).FirstOrDefaultAsync();
}

public class EfCoreOrderPauseRecordRepository : WorkOrderRepository<OrderPauseRecord>, IOrderPauseRecordRepository
{
    public EfCoreOrderPauseRecordRepository(WorkOrderDbContext dbContext) : base(dbContext) { }
    /// <summary>
    /// The pause with the latest StartTime for this order and process, open or closed, or null.
    /// </summary>
    public Task<OrderPauseRecord> GetLastPauseRecordAsync(Guid orderId, Guid processId) =>
        Query.Where(x => x.OrderId == orderId && x.OrderProcessId == processId)
            .OrderByDescending(x => x.StartTime).FirstOrDefaultAsync();
}

public class EfCoreReturnVisitRepository : WorkOrderRepository<ReturnVisit>, IReturnVisitRepository
{
    public EfCoreReturnVisitRepository(WorkOrderDbContext dbContext) : base(dbContext) { }
}

public class EfCoreCategoryRepository : WorkOrderRepository<Category>, ICategoryRepository
{
    public EfCoreCategoryRepository(WorkOrderDbContext dbContext) : base(dbContext) { }
    /// <summary>
    /// Loads the category's form links with the category.
    /// </summary>
    public override IQueryable<Category> IncludeDetails(IQueryable<Category> queryable) => queryable.Include(x => x.Forms);
}

public class EfCoreCategoryReadOnlyRepository : EfCoreCategoryRepository, ICategoryReadOnlyRepository
{
    public EfCoreCategoryReadOnlyRepository(WorkOrderDbContext dbContext) : base(dbContext) { }
    public Task<long> GetCountAsync(string filter) => Filter(filter).LongCountAsync();

    public Task<List<Category>> GetListAsync(string filter, string sorting, int skipCount, int maxResultCount)
    {
        var query = Filter(filter);
        // Without a sorting string, categories are ordered by Sort and then by Name.
        query = sorting.IsNullOrWhiteSpace() ? query.OrderBy(x => x.Sort).ThenBy(x => x.Name) : query.OrderBy(sorting);
        return Page(query, skipCount, maxResultCount).ToListAsync();
    }

    /// <summary>The form linked to the category as its default, or null.</summary>
    public Task<Form> GetDefaultFormAsync(Guid categoryId) => DbContext.Forms
        .FirstOrDefaultAsync(f => DbContext.CategoryForms.Any(c => c.CategoryId == categoryId && c.FormId == f.Id && c.IsDefault));

    /// <summary>
    /// Counts with the same Forms query as GetFormListAsync but without loading tags.
    /// </summary>
    public Task<long> GetFormCountAsync(Guid? categoryId, string filter, bool onlyEnabled) =>
        Forms(categoryId, filter, onlyEnabled).LongCountAsync();

    public Task<List<Form>> GetFormListAsync(Guid? categoryId, string filter, bool onlyEnabled, string sorting, int skipCount, int maxResultCount)
    {
        // Tags are included only for the listed forms.
        var query = Forms(categoryId, filter, onlyEnabled).Include(x => x.Tags);
        // Without a sorting string, forms are ordered by Name.
        return Page(sorting.IsNullOrWhiteSpace() ? query.OrderBy(x => x.Name) : query.OrderBy(sorting), skipCount, maxResultCount).ToListAsync();
    }

    /// <summary>
    /// A blank filter returns every category; otherwise it matches text in Name, Code or
    /// Description.
    /// </summary>
    private IQueryable<Category> Filter(string filter) => Query.WhereIf(!filter.IsNullOrWhiteSpace(),
        x => x.Name.Contains(filter) || x.Code.Contains(filter) || x.Description.Contains(filter));

    /// <summary>Forms of the category (linked, or naming it), by name, enabled ones only when asked.</summary>
    private IQueryable<Form> Forms(Guid? categoryId, string filter, bool onlyEnabled) => DbContext.Forms
        .WhereIf(categoryId != null, f => f.CategoryId == categoryId
            || DbContext.CategoryForms.Any(c => c.CategoryId == categoryId && c.FormId == f.Id))
        .WhereIf(!filter.IsNullOrWhiteSpace(), f => f.Name.Contains(filter))
        .WhereIf(onlyEnabled, f => f.IsEnabled);
}

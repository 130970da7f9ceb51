/*
 * Provides paged work-order lists for orders a user created, has pending, or is processing, plus a
 * source-tree helper. Each list method resolves an optional department filter through
 * GetOrganizationUnitIdsAsync, then runs a count query and a paged list query with the same
 * filters, and maps the page with MapOrderListAsync. GetSourceMultiLevelAsync maps a source's
 * children and marks each with whether a new order may still be created from it, using
 * IsCreateByChildOrderAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Jalrinix.WorkOrder.Categories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Jalrinix.Basals;
using Jalrinix.Basals.Workflows;
using Jalrinix.Utility;
using Jalrinix.WorkOrder.AbpFlowable;
using Jalrinix.WorkOrder.Extensions;
using Jalrinix.WorkOrder.Users;
using Jalrizo.Shared.Identity;
using Jalrinix.PositionManagement.DataControl;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;

namespace Jalrinix.WorkOrder.Orders;

public partial class OrderAppService
{
    /// <summary>
    /// Resolved through LazyServiceProvider on each access instead of being injected in the
    /// constructor.
    /// </summary>
    private IOrderExtensionService _orderExtensionService => LazyServiceProvider.LazyGetRequiredService<IOrderExtensionService>();
    /// <summary>
    /// Lets the partial class call its own methods through the IOrderAppService interface, still on
    /// this same instance.
    /// </summary>
    private IOrderAppService _orderAppService => this;

    /// <summary>
    /// 分页查询当前用户（或指定用户）创建的工单
    /// </summary>
    public virtual async Task<PagedResultDto<WorkOrderDto>> GetListByCreatorAsync(GetByCreatorRequestDto input)
    {
        // A missing UserId falls back to the signed-in user; with no signed-in user, reading
        // Id!.Value throws InvalidOperationException.
        var creatorId = input.UserId ?? CurrentUser.Id!.Value;
        // 已选部门（或组织）及其子级
        var orgIds = await GetOrganizationUnitIdsAsync(input.OrganizationUnitId, input.OrganizationUnitIds, input.IncludeChildOrgs);
        // The count takes the same filters as the page query below but no paging, so TotalCount
        // covers every match; the two argument sets must be changed together or the total will
        // disagree with the rows.
        var totalCount = await _orderRepository.GetCountAsync(
            filter: input.Filter,
            isDeferred: input.IsDeferred,
            categoryId: input.CategoryId,
            creatorId: creatorId,
            pendingIds: orgIds,
            isSupplement: input.IsSupplement);
        var list = await _orderRepository.GetListAsync(
            filter: input.Filter,
            pendingIds: orgIds,
            categoryId: input.CategoryId,
            creatorId: creatorId,
            isDeferred: input.IsDeferred,
            isSupplement: input.IsSupplement,
            orderByNewColumn: true,
            maxResultCount: input.MaxResultCount,
            skipCount: input.SkipCount,
            sorting: input.Sorting);
        var mapped = await MapOrderListAsync(list);
        return new PagedResultDto<WorkOrderDto>(totalCount, mapped);
    }

    /// <summary>
    /// 分页查询当前用户待处理工单
    /// </summary>
    public virtual async Task<PagedResultDto<WorkOrderDto>> GetListByPendingAsync(GetPendingRequestDto input)
    {
        var userId = input.UserId ?? CurrentUser.Id!.Value;
        var orgIds = await GetOrganizationUnitIdsAsync(input.OrganizationUnitId, input.OrganizationUnitIds, input.IncludeChildOrgs);
        // Filters on pendingAssignee instead of creatorId; otherwise this is the same
        // count-then-page pattern.
        var totalCount = await _orderRepository.GetCountAsync(
            filter: input.Filter,
            isDeferred: input.IsDeferred,
            categoryId: input.CategoryId,
            pendingIds: orgIds,
            pendingAssignee: userId,
            isSupplement: input.IsSupplement);
        var list = await _orderRepository.GetListAsync(
            filter: input.Filter,
            pendingIds: orgIds,
            categoryId: input.CategoryId,
            pendingAssignee: userId,
            isDeferred: input.IsDeferred,
            isSupplement: input.IsSupplement,
            orderByNewColumn: true,
            maxResultCount: input.MaxResultCount,
            skipCount: input.SkipCount,
            sorting: input.Sorting);
        var mapped = await MapOrderListAsync(list);
        return new PagedResultDto<WorkOrderDto>(totalCount, mapped);
    }

    /// <summary>
    /// 分页查询当前用户正在处理的工单
    /// </summary>
    public virtual async Task<PagedResultDto<WorkOrderDto>> GetListByProcessingAsync(GetProcessingRequestDto input)
    {
        var userId = input.UserId ?? CurrentUser.Id!.Value;
        var orgIds = await GetOrganizationUnitIdsAsync(input.OrganizationUnitId, input.OrganizationUnitIds, input.IncludeChildOrgs);
        // Filters on processingAssignee; the rest matches the other two list methods.
        var totalCount = await _orderRepository.GetCountAsync(
            filter: input.Filter,
            isDeferred: input.IsDeferred,
            categoryId: input.CategoryId,
            pendingIds: orgIds,
            processingAssignee: userId,
            isSupplement: input.IsSupplement);
        var list = await _orderRepository.GetListAsync(
            filter: input.Filter,
            pendingIds: orgIds,
            categoryId: input.CategoryId,
            processingAssignee: userId,
            isDeferred: input.IsDeferred,
            isSupplement: input.IsSupplement,
            orderByNewColumn: true,
            maxResultCount: input.MaxResultCount,
            skipCount: input.SkipCount,
            sorting: input.Sorting);
        var mapped = await MapOrderListAsync(list);
        return new PagedResultDto<WorkOrderDto>(totalCount, mapped);
    }

    #region 6.2.0 泛微工单结构树
    public async Task<List<SourceDto>> GetSourceMultiLevelAsync(Guid sourceId)
    {
        var result = new List<SourceDto>();
        // Only the direct children returned for this source are listed; no deeper levels are
        // fetched here.
        var childs = await _orderExtensionService.GetChildsBySourceIdAsync(sourceId);
        foreach (var child in childs)
        {
            var row = ObjectMapper.Map<ChildObjDto<Guid>, SourceDto>(child);
            row.IsSource = true;
            // Checks one child at a time with no excluded order, so any open order sourced from
            // that child makes IsCanCreateOrder false.
            row.IsCanCreateOrder = await _orderAppService.IsCreateByChildOrderAsync(sourceId, new List<Guid>() { child.Id }, null);

            result.Add(row);
        }
        return result;
    }

    /// <summary>
    /// 子工单均未被未关闭的工单作为来源时可再创建工单
    /// </summary>
    public async Task<bool> IsCreateByChildOrderAsync(Guid sourceId, List<Guid> childIds, Guid? excludeOrderId)
    {
        // Stops at the first child that has an open order; an empty childIds list returns true.
        foreach (var childId in childIds)
        {
            var orders = await _orderRepository.GetListbySourceAsync(childId);
            // An order counts as open unless its Status is Close or closed. excludeOrderId lets
            // one given order be ignored; when it is null, no order is skipped, because a Guid Id
            // never equals null.
            if (orders.Any(x => x.Id != excludeOrderId && x.Status != OrderStatus.Close && x.Status != OrderStatus.closed))
            {
                return false;
            }
        }
        return true;
    }
    #endregion

    /// <summary>
    /// 所选部门（可多选）及需要时的全部子级部门；未选部门时不过滤
    /// </summary>
    private async Task<List<Guid>> GetOrganizationUnitIdsAsync(Guid? organizationUnitId, IEnumerable<Guid> organizationUnitIds, bool? includeChildOrgs)
    {
        // A null sequence is treated as empty, and ToList builds a new list, so adding ids below
        // leaves the caller's collection unchanged.
        var ids = (organizationUnitIds ?? new List<Guid>()).ToList();
        if (organizationUnitId.HasValue)
        {
            ids.Add(organizationUnitId.Value);
        }
        if (!ids.Any())
        {
            // Null, not an empty list, tells the repository to apply no department filter.
            return null;
        }
        if (includeChildOrgs == true)
        {
            var units = (await GetAllOrganizationUnitsAsync()).Items;
            // ids.Count is read again on every pass, so children appended during the loop are
            // visited too, which walks the whole subtree. For example, selecting A appends its
            // children B and C; at i = 1, B's child D is appended. The Contains check keeps an id
            // from being added twice.
            for (var i = 0; i < ids.Count; i++)
            {
                ids.AddRange(units.Where(x => x.ParentId == ids[i] && !ids.Contains(x.Id)).Select(x => x.Id));
            }
        }
        // Removes duplicates that can come from the caller, for example when organizationUnitId is
        // also in organizationUnitIds.
        return ids.Distinct().ToList();
    }
}

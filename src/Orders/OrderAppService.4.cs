using Jalrinix.WorkOrder.Contracts;
using Jalrinix.WorkOrder.Contracts.Orders;
using Jalrinix.WorkOrder.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Jalrinix.WorkOrder.Attributes;
using Jalrinix.WorkOrder.Categories;
using Jalrinix.WorkOrder.Contracts.Uploaders;
using Jalrinix.WorkOrder.Dds;
using Jalrinix.WorkOrder.Dds.Orders;
using Jalrinix.WorkOrder.Enums;
using Jalrinix.WorkOrder.Flowable;
using Jalrinix.WorkOrder.Flowable.Enums;
using Jalrinix.WorkOrder.Forms;
using Jalrinix.WorkOrder.Jobs;
using Jalrinix.WorkOrder.MiniProgram.Dto;
using Jalrinix.WorkOrder.MiniProgram.WxWork;
using Jalrinix.WorkOrder.MiniProgram.WxInternal;
using Jalrinix.WorkOrder.MiniProgram.WxInternal.Dto;
using Jalrinix.WorkOrder.QuartzNetModel;
using Jalrinix.WorkOrder.Wx;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DataPipeline.Application.Contracts.Application.Watermarks;
using DataPipeline.Appplication.Contracts.Application.FileStorage.Dto;
using DataPipeline.Appplication.Contracts.Configurations.Dto;
using DynamicForms.Pages;
using Jalrinix.AbpExtensions.Oss.Minio;
using Jalrinix.AbpExtensions.Urls;
using Jalrinix.Basals;
using Jalrinix.Basals.Hr;
using Jalrinix.Basals.Projects;
using Jalrinix.Basals.Reports;
using Jalrinix.Basals.Rpa;
using Jalrinix.Basals.Weather;
using Jalrinix.Basals.Workflows;
using Jalrinix.Form;
using Jalrinix.KnowledgeManagement.Admin.Application.Contracts.Dto;
using Jalrinix.Oss.Minio;
using Jalrinix.Utility;
using Jalrinix.WebChat.Application.Contracts.MiniProgram.WxChat;
using Jalrinix.WorkOrder.AbpFlowable;
using Jalrinix.WorkOrder.Contracts.FileAttachments;
using Jalrinix.WorkOrder.Contracts.Forms;
using Jalrinix.WorkOrder.Contracts.MiniProgram.Interface.WxChat;
using Jalrinix.WorkOrder.Contracts.MiniProgram.Interface.WxMessage;
using Jalrinix.WorkOrder.Contracts.OrderPrints;
using Jalrinix.WorkOrder.Contracts.Orders.Domains;
using Jalrinix.WorkOrder.Contracts.Orders.Dto;
using Jalrinix.WorkOrder.Dds.Maximo;
using Jalrinix.WorkOrder.Dds.Maximo.Dto;
using Jalrinix.WorkOrder.Departments;
using Jalrinix.WorkOrder.Domain.Shared;
using Jalrinix.WorkOrder.Exceptions;
using Jalrinix.WorkOrder.Extensions;
using Jalrinix.WorkOrder.Flowable.Dtos;
using Jalrinix.WorkOrder.FloxWorkFlows;
using Jalrinix.WorkOrder.FormInstances;
using Jalrinix.WorkOrder.Hr;
using Jalrinix.WorkOrder.MiniProgram.WxWork.Dtos;
using Jalrinix.WorkOrder.MiniProgram.WxWork.Enums;
using Jalrinix.WorkOrder.OrderPaths;
using Jalrinix.WorkOrder.OrderPrintFields;
using Jalrinix.WorkOrder.OrderPrintFields.Dtos;
using Jalrinix.WorkOrder.Projects;
using Jalrinix.WorkOrder.Rects;
using Jalrinix.WorkOrder.Unit;
using Jalrinix.WorkOrder.Users;
using Jalrinix.WorkOrder.Workflow.CreateOrders;
using Jalrinix.WorkOrder.Workflow.DesignUrls;
using Jalrinix.WorkOrder.Workflow.Magins;
using Jalrinix.WorkOrder.Workflow.Modifys.Fields;
using Jalrinix.WorkOrder.Workflow.Modifys.Magins;
using Jalrinix.WorkOrder.Workflow.Modifys.OrderPaths;
using Jalrinix.WorkOrder.Workflow.Modifys.Progress;
using Jalrinix.WorkOrder.Workflow.UpdateOrders;
using Jalrinix.WorkOrder.WxWorkmessage;
using Jalrizo.Shared.Identity;
using MiniProgramAuthenticationWeb.Application.Dto;
using Jalrinix.PositionManagement.DataControl;
using Jalrinix.PositionManagement.DataControl.Abstractions.Dtos;
using Jalrinix.DynamicForm.Application.Contracts;
using Jalrinix.WorkOrder.CusWorkflows;
using Jalrinix.WorkOrder.Redis;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Application.Dtos;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Caching;
using OpenHrmForm = Jalrinix.DynamicForm.Application.Contracts.OpenHrmForm;
using SourceDto = Jalrinix.WorkOrder.Contracts.Orders.Dto.SourceDto;
using SourceAppService = Jalrinix.WorkOrder.Sources.SourceAppService;

namespace Jalrinix.WorkOrder.Orders;

public partial class OrderAppService
{
    /// <summary>
    /// 分页查询当前用户（或指定用户）创建的工单
    /// </summary>
    public virtual async Task<PagedResultDto<WorkOrderDto>> GetListByCreatorAsync(GetByCreatorRequestDto input)
    {
        var creatorId = input.UserId ?? CurrentUser.Id!.Value;
        // 已选部门（或组织）及其子级
        var orgIds = await GetOrganizationUnitIdsAsync(input.OrganizationUnitId, input.OrganizationUnitIds, input.IncludeChildOrgs);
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

    #region 6.2.0 泛微工单结构树
    public async Task<List<SourceDto>> GetSourceMultiLevelAsync(Guid sourceId)
    {
        var result = new List<SourceDto>();
        var childs = await _orderExtensionService.GetChildsBySourceIdAsync(sourceId);
        foreach (var child in childs)
        {
            var row = ObjectMapper.Map<ChildObjDto<Guid>, SourceDto>(child);
            row.IsSource = true;
            row.IsCanCreateOrder = await _orderAppService.IsCreateByChildOrderAsync(sourceId, new List<Guid>() { child.Id }, null);

            result.Add(row);
        }
        return result;
    }

    #endregion
}

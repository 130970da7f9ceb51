/*
 * Implements the update, close (delete), single-order read and lookup operations of the work-order
 * application service, plus helpers that turn an order's processes, transformations and process
 * records into a nested DTO tree. Reads run MapOrderToGetDtoAsync, then MapOrderLogAsync, then
 * MapOrderDtoAsync, which appends process DTOs to the result. Writes load the order, run a
 * resource-based authorization check for the operation, then change the entity and persist it
 * inside a unit of work. Lookups by code are cached per tenant for twelve seconds, so such a read
 * can lag a write by up to that long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Jalrinix.AbpExtensions.ErrorCodes;
using Jalrinix.AbpExtensions.Users;
using Jalrinix.AbpExtensions.Users.Extensions;
using Jalrinix.WorkOrder.Processing;
using Jalrinix.WorkOrder.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Uow;
using Jalrinix.AbpExtensions;
using Jalrinix.DynamicForm.FormDatas;
using Jalrinix.DynamicForm.FormInstances;
using Jalrinix.WebChat.Chat;
using Jalrinix.WebChat.Users;

#nullable disable
namespace Jalrinix.WorkOrder.Orders;

public partial class OrderAppService : WorkOrderAppService, IOrderAppService
{
    /// <summary>
    /// Builds one OrderProcessDto per process and adds it to order.Processes. Any of the three
    /// lists left null is loaded from its repository by order id, so callers that already hold them
    /// can skip those queries. Transformations and records are matched to a process by ProcessId.
    /// </summary>
    private async Task MapOrderDtoAsync(WorkOrderDto order, List<OrderProcess>? processes = null,
        List<OrderTransformation>? transforms = null, List<OrderProcessRecord>? records = null)
    {
        // A caller-supplied empty process list means there is nothing to map, so the method
        // returns before loading organization units or anything else. A null list instead triggers
        // a load.
        if (processes != null && !processes.Any())
            return;
        // Loaded once up front and reused for every process's organization-unit display name.
        var organizationUnits = await GetAllOrganizationUnitsAsync();

        processes = processes ?? (await _orderProcessRepository.GetListAsync(order.Id)).ToList();
        transforms = transforms ?? (await _orderTransformationRepository.GetListbyOrderAsync(order.Id)).ToList();
        var transgroup = transforms.GroupBy(x => x.ProcessId);
        records = records ?? (await _orderProcessRecordRepository.GetListbyOrderAsync(order.Id)).ToList();
        var recordgroup = records.GroupBy(x => x.ProcessId).ToList();
        foreach (var process in processes)
        {
            var prodto = ObjectMapper.Map<OrderProcess, OrderProcessDto>(process);
            // A process with no transformations gets an empty Transforms list rather than null.
            var trs = transgroup.FirstOrDefault(x => x.Key == process.Id);
            prodto.Transforms = (trs ?? Enumerable.Empty<OrderTransformation>()).Select(x => ObjectMapper.Map<OrderTransformation, OrderTransformDto>(x)).ToList();

            if (prodto.CurrentProcessor != null)
            {
                // One user lookup per process that has a processor; an unknown user leaves the
                // name null.
                var currentUser = await _userMapper.MapByIdAsync((Guid)prodto.CurrentProcessor);
                prodto.CurrentProcessorName = currentUser?.GetFullName();
            }


            if (prodto.CurrentProcessorOrganizationUnitId != null)
            {
                // If the unit id is not among the loaded units, the display name stays null.
                prodto.CurrentProcessorOrganizationUnitDisplay = organizationUnits.Items.FirstOrDefault(x =>
                                                                     x.Id == prodto.CurrentProcessorOrganizationUnitId
                                                                         .Value)
                                                                 ?.FullDisplayName;
            }

            if (recordgroup != null && recordgroup.Any())
            {
                var grouprecords = recordgroup.FirstOrDefault(x => x.Key == prodto.Id);
                if (grouprecords != null && grouprecords.Any())
                {
                    // Every transformation of the process receives the same record list: all
                    // records of that process, each with its tag strings and the order's spare
                    // parts whose OrderProcessRecordId equals the record id, sorted by creation
                    // time. A process with no records leaves Records on its transformations
                    // untouched.
                    foreach (var trn in prodto.Transforms)
                    {
                        trn.Records = grouprecords.Select(x =>
                        {
                            var record = ObjectMapper.Map<OrderProcessRecord, ProcessOrderRecordDto>(x);
                            record.Tags = x.Tags.Select(t => t.Tag).ToList();
                            // Dereferences order.SpareParts for each record, so that list must
                            // already be filled on the DTO.
                            record.SpareParts = order.SpareParts!.Where(s => s.OrderProcessRecordId == x.Id).ToList();
                            return record;
                        }).OrderBy(x => x.CreationTime).ToList();
                    }
                }
            }

            // Appended to the existing list, so calling this twice on the same DTO repeats the
            // processes.
            order.Processes.Add(prodto);
        }
    }

    private async Task<string> GetOrganizationUnitDisplayAsync(Guid id)
    {
        // Fetches the full unit list on every call and returns null when no unit matches the id.
        return (await GetAllOrganizationUnitsAsync()).Items.FirstOrDefault(x => x.Id == id)
            ?.FullDisplayName;
    }

    /// <summary>
    /// Creates the order's dynamic-form instance and records the form and the instance on the order.
    /// </summary>
    private async Task<FormInstanceDto> SetOrderFormInstance(Guid dynamicFormId, Order order)
    {
        // The instance is created first, so the order stores the id that the form service returned
        // for it.
        var instanceDto = await GetFormInstance(dynamicFormId, order.Id);
        order.SetDynamicForm(dynamicFormId, instanceDto.Id);
        return instanceDto;
    }

    private async Task<FormInstanceDto> GetFormInstance(Guid formId, Guid orderId)
    {
        // Ties the form instance to this order through BusinessId, with the fixed business type
        // WorkOrder.
        return await _formInstanceAppService.CreateAsync(new CreateFormInstanceDto()
        {
            FormId = formId,
            BusinessId = orderId,
            BusinessType = "WorkOrder"
        });
    }

    [Authorize("WorkOrder.Order.Update")]
    [UnitOfWork]
    public async Task<WorkOrderDto> UpdateAsync(Guid id, UpdateWorkOrderDto input)
    {
        // A missing order ends the request with a user-friendly OrderNotFound error before any
        // authorization check.
        var order = await _orderRepository.FindAsync(id, true) ??
                    throw new JalrizoUserFriendlyException(ErrorDescriber.OrderNotFound);
        // Resource-based check against the loaded order, so permission can depend on the order
        // itself and not only on the Update policy.
        await AuthorizationService.CheckAsync(order, CommonOperations.Update);
        // Each field changes only when its input is non-empty or non-null, so this method cannot
        // clear a value; omitted fields keep their stored values.
        if (!input.Description.IsNullOrEmpty())
            order.SetDescription(input.Description);
        if (!input.Contacts.IsNullOrEmpty())
            order.SetContacts(input.Contacts);
        if (!input.ContactNumber.IsNullOrEmpty())
            order.SetContactNumber(input.ContactNumber);
        if (input.Preferential != null)
            order.SetPreferential((bool)input.Preferential);
        // Keeps the order's existing PlanStartTimeReason.
        if (input.PlanStartTime != null)
            order.SetPlanStartTime((DateTime)input.PlanStartTime, order.PlanStartTimeReason);
        // An explicit PlanEndTime takes priority over TimeLimit. Only when PlanEndTime is absent
        // does TimeLimit set the limit and an end time of PlanStartTime plus that many hours: a
        // start of 08:00 with TimeLimit 4 gives 12:00. This branch casts order.PlanStartTime, so
        // the order must have a start time.
        if (input.PlanEndTime != null)
            order.SetPlanEndTime((DateTime)input.PlanEndTime);
        else if (input.TimeLimit != null)
        {
            order.SetTimeLimit((int)input.TimeLimit);
            order.SetPlanEndTime(((DateTime)order.PlanStartTime).AddHours((int)input.TimeLimit));
        }

        if (!input.SeverityLevel.IsNullOrEmpty())
            order.SetSeverityLevel(input.SeverityLevel);
        if (!input.Position.IsNullOrWhiteSpace())
            order.SetPosition(input.Position);
        if (input.Tags.Any())
            await _orderManager.SetTagsAsync(order, input.Tags);
        if (input.CopyToUsers.Any())
            await _orderManager.CopyToUsers(order,
                                            input.CopyToUsers.Select(x => new WithUserId(x.UserId, x.OrganizationUnitId))
                                                .ToList());
        if (!input.Auditor.IsNullOrWhiteSpace())
            order.SetAuditor(input.Auditor);

        if (input.CopyToUsers.Any())
        {
            // Copied users join the order's chat channel only when the order has one.
            if (order.ChatChannelId.HasValue)
                await _chatChannelAppService.JoinAsync(order.ChatChannelId.Value,
                                                       new UserListDto { UserIds = input.CopyToUsers.Select(x => x.UserId).ToList() });
            await _orderManager.CopyToUsers(order, ObjectMapper.Map<List<WithUserIdDto>, List<WithUserId>>(input.CopyToUsers));
        }

        // Choosing a different dynamic form creates a fresh instance for it, and any submitted
        // form data is written to that new instance through UpdateDataAsync.
        if (input.DynamicFormId != null && input.DynamicFormId != order.DynamicFormId)
        {
            var instanceDto = await SetOrderFormInstance(input.DynamicFormId.Value, order);
            if (!input.FormDatas.IsNullOrEmpty())
            {
                await _formDataAppService.UpdateDataAsync(new CreateFormDataDto
                {
                    InstanceId = instanceDto.Id,
                    UserName = CurrentUser.GetFullName(),
                    Datas = input.FormDatas.Select(x => new CreateFormDataDetailDto
                        {
                            Name = x.Name, Value = x.Value,
                            ExtraProperties = x.ExtraProperties.ToDictionary(o => o.Key, o => (object)o.Value)
                        })
                        .ToList()
                });
            }
        }
        else
        {
            // With the form unchanged, submitted data is added to the existing instance. If the
            // order has no instance, the form data is dropped without an error.
            if (!input.FormDatas.IsNullOrEmpty())
            {
                if (order.DynamicFormInstanceId != null)
                {
                    await _formDataAppService.CreateAsync(new CreateFormDataDto
                    {
                        InstanceId = order.DynamicFormInstanceId.Value,
                        UserName = CurrentUser.GetFullName(),
                        Datas = input.FormDatas.Select(x => new CreateFormDataDetailDto
                            {
                                Name = x.Name, Value = x.Value,
                                ExtraProperties = x.ExtraProperties.ToDictionary(o => o.Key, o => (object)o.Value)
                            })
                            .ToList()
                    });
                }
            }
        }

        if (input.CategoryId != null)
        {
            order.SetCategoryId(input.CategoryId.Value);
        }

        // Persists the changes through the order manager; the DTO is built only afterwards, so it
        // reflects the saved state.
        await _orderManager.UpdateAsync(order);

        return await MapOrderToGetDtoAsync(order);
    }

    [Authorize("WorkOrder.Order.Delete")]
    [UnitOfWork]
    public async Task DeleteAsync(Guid id)
    {
        var order = await _orderRepository.FindAsync(id, true) ??
                    throw new JalrizoUserFriendlyException(ErrorDescriber.OrderNotFound);
        await AuthorizationService.CheckAsync(order, CommonOperations.Delete);
        // Closing is one-way: an order already in either closed status is rejected.
        if (order.Status == OrderStatus.Close || order.Status == OrderStatus.closed) throw new JalrizoUserFriendlyException(ErrorDescriber.YouAreNotProcessor);

        // Delete is a soft close: the order row stays with status closed, and every one of its
        // processes is marked Closed.
        order.SetStatus(OrderStatus.closed);
        await _orderRepository.UpdateAsync(order);

        var orderProcesses = await _orderProcessRepository.GetListAsync(id);
        foreach (var orderProcess in orderProcesses)
        {
            orderProcess.SetStatus(ProcessStatus.Closed);
            await _orderProcessRepository.UpdateAsync(orderProcess);
        }
        // Adds a Work-type record attributed to the current user, so the close appears in the
        // order's history. CurrentUser.Id must be set, meaning the caller is authenticated, or
        // Value throws.
        OrderProcessRecord orderProcessRecord = new OrderProcessRecord(
          GuidGenerator.Create(), 
          id,
          CurrentUser.Id!.Value,
          OrderProcessRecordType.Work,
          null,
          null, 
          null,
          null, 
          null,
          null,
          CurrentTenant.Id
        );
        // The record text is the user's full name followed by a fixed message.
        orderProcessRecord.SetProcessInfo(CurrentUser.GetFullName() + "关闭了工单");


        await _orderProcessRecordRepository.InsertAsync(orderProcessRecord);
    }

    [UnitOfWork]
    public async Task<WorkOrderDto> GetAsync(Guid id)
    {
        var o = await _orderRepository.FindDetailsAsync(id, true) ??
                throw new JalrizoUserFriendlyException(ErrorDescriber.OrderNotFound);

        var result = await MapOrderToGetDtoAsync(o);
        await MapOrderLogAsync(result);
        // MapOrderDtoAsync gets no lists here, so it loads the processes, transformations and
        // records itself.
        await MapOrderDtoAsync(result);
        return result;
    }

    /// <summary>
    /// 根据工单编号获取工单，缓存12秒
    /// </summary>
    /// <param name="code"></param>
    /// <returns></returns>
    public async Task<WorkOrderDto> GetByCodeAsync(string code)
    {
        // The factory runs only on a cache miss. The full DTO, including logs and processes, is
        // cached under a tenant-scoped key for twelve seconds from the time it is added, so
        // repeated reads by code within that window skip the repository.
        var order = await _distributedCache.GetOrAddAsync(GetOrderCodeCacheKey(code), async () =>
        {
            var o = await _orderRepository.FindByCodeAsync(code, true) ??
                    throw new JalrizoUserFriendlyException(ErrorDescriber.OrderNotFound);

            var result = await MapOrderToGetDtoAsync(o);
            await MapOrderLogAsync(result);
            await MapOrderDtoAsync(result);
            return result;
        }, () => new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(12) });
        return order;
    }

    string GetOrderCodeCacheKey(string code)
    {
        // The key is the tenant id in N format (32 hex digits, no hyphens) followed by the code,
        // with Guid.Empty used when there is no current tenant. The same code in different tenants
        // therefore maps to different keys.
        return $"{CurrentTenant.Id?? Guid.Empty:N}_{code}";
    }

    [Authorize("WorkOrder.Order.Source")]
    public async Task<List<SourceDto>> GetSourceAsync(Guid sourceId)
    {
        var orders = await _orderRepository.GetListbySourceAsync(sourceId);

        // Projects each order to its id, code and status, using the enum member name as the status
        // display name.
        return await orders.Select(x => new SourceDto
            {
                OrderId = x.Id,
                OrderNumber = x.Code,
                Status = new OrderStatusDto
                {
                    Code = x.Status,
                    Name = x.Status.ToString()
                }
            })
            .ToListAsync();
    }

    public async Task<List<WorkOrderDto>> GetListbyIds(params Guid[] ids)
    {
        // Loads the orders for all given ids and maps them together through MapOrderListAsync.
        var orders = await _orderRepository.GetListbyIdsAsync(true, ids);
        return await MapOrderListAsync(orders.ToList());
    }
}

/*
 * Creates a work order from a CreateWorkOrderDto in two separate units of work, after guarding
 * against repeated submission with a create token that is kept in a distributed cache for five
 * minutes and also stored on the order. The first unit validates and builds the Order with its
 * category, title, department, device, plan times, extra forms and dynamic form data, then commits
 * it. The second unit reloads that order and either assigns duty users with their supplement
 * process records or turns the duty department's members into copy-to users. It then sets tags,
 * attachments and copy-to users, and for supplement orders may start a fault-analysis or
 * completion-audit workflow. The first unit must commit before the second, because the second
 * loads the order by id.
 */
using AutoMapper;
using AutoMapper.Internal.Mappers;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using Jalrinix.AbpExtensions.ErrorCodes;
using Jalrinix.AbpExtensions.Users;
using Jalrinix.AbpExtensions.Users.Extensions;
using Jalrinix.DynamicForm.FormDatas;
using Jalrinix.DynamicForm.FormInstances;
using Jalrinix.Utility.String;
using Jalrinix.WorkOrder.AbpFlowable;
using Jalrinix.WorkOrder.AssetAndDevices;
using Jalrinix.WorkOrder.Categories;
using Jalrinix.WorkOrder.Processing;
using Jalrinix.WorkOrder.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Timing;
using Volo.Abp.Uow;
using Volo.Abp.Users;
using static Jalrinix.WorkOrder.WorkOrderConsts;

namespace Jalrinix.WorkOrder.Orders
{
    public partial class OrderAppService : WorkOrderAppService, IOrderAppService
    {

        [Authorize("WorkOrder.Order.Create")]
        public async virtual Task<WorkOrderDto> CreateAsync(CreateWorkOrderDto input)
        {
            // With no token supplied, the token is the MD5 of the whole serialized input, so two
            // identical payloads get the same token and count as one submission; it is computed
            // before supplement duty users are merged into DutyUsers below.
            if (input.CreateToken.IsNullOrWhiteSpace())
            {
                input.CreateToken = StringCreator.MD5(JsonConvert.SerializeObject(input));
            }
            //验证CreateToken
            var token = await this.CreateToken.GetAsync(input.CreateToken);
            // A cache entry means a creation with this token began less than five minutes ago, the
            // expiry set below, so the request is refused with a warning-level user-friendly
            // exception.
            if (token != null)
            {
                throw new UserFriendlyException(message: "请不要重复提交", code: null, details: null, innerException: null, logLevel: LogLevel.Warning);
            }
            // After the cache entry expires, the token is still matched against stored orders
            // through the value set by SetCreateToken.
            var preOrder = await _orderRepository.FindByCreateTokenAsync(input.CreateToken);
            // Only an order still in Wait or Start blocks creation; if the earlier order has any
            // other status, a new order is created with the same token.
            if (preOrder != null && (preOrder.Status == OrderStatus.Wait || preOrder.Status == OrderStatus.Start))
            {
                this.Logger.LogWarning("找到相同工单，无法创建新的工单！");
                // The existing order is returned as if it had just been created, and no cache
                // entry is written on this path.
                return await this.MapOrderToGetDtoAsync(preOrder);
            }
            else
            {
                //设置 create - cache
                await this.CreateToken.SetAsync(input.CreateToken, new OrderCreateToken()
                {
                    Token = input.CreateToken,

                },
                new DistributedCacheEntryOptions()
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5),
                });
            }
            #region 检查用户输入

            // Each distinct DutyUserId in the supplement records becomes a duty user if it is not
            // one already; for example, records for A, A and B with DutyUsers [B] add only A, so
            // every group key in the supplement loop below is a user passed to AddDutyUsers.
            foreach (var userId in input.SupplementRecords.Select(x => x.DutyUserId).Distinct().ToList())
            {
                if (!input.DutyUsers.Any(x => x.UserId == userId))
                {
                    input.DutyUsers.Add(new WithUserIdDto(userId));
                }
            }

            // The check runs after the merge, so supplement records alone are enough to satisfy
            // it.
            if (input.DutyUsers.IsNullOrEmpty() && input.DutyOrganizationUnitId == null)
            {
                throw new UserFriendlyException("责任人和责任部门必须二选一！");
            }

            // The id is generated before the order exists because GetFormInstance needs order.Id
            // before the order is persisted.
            var orderId = GuidGenerator.Create();
            // Declared outside both units of work so the second unit and the final mapping can use
            // it.
            Order? order = null;
            #endregion

            #region 初步数据
            // Begin(true) requests a new unit of work; its CompleteAsync commits the order so that
            // the second unit can reload it.
            using (var uow = UnitOfWorkManager.Begin(true))
            {
                //工单类目
                if (input.CategoryId != null)
                {
                    // The category is only checked for existence; just its id is passed to the
                    // Order constructor.
                    var category =
                        await _categoryRepository.FindAsync(input.CategoryId.Value);
                    if (category == null)
                    {
                        throw new JalrizoUserFriendlyException(
                            ErrorDescriber.CategoryNotFound);
                    }
                }

                if (string.IsNullOrEmpty(input.Title))
                {
                    // The default title is built from the number of orders between midnight today
                    // and now.
                    var count = await _orderReadOnlyRepository.GetCountAsync(Clock.Now.Date, Clock.Now);
                    input.Title = OrderHelper.GenerateDefaultTitle(count);
                }
                //生成工单
                order = new Order(orderId, input.CategoryId, input.Title, input.Contacts, input.ContactNumber,
                    input.Description, input.Preferential, input.SeverityLevel.ToString(), OrderStatus.Wait, CurrentTenant.Id);
                order.IsSupplement = input.IsSupplement;
                // Storing the token on the order lets FindByCreateTokenAsync find this order on a
                // later retry.
                order.SetCreateToken(input.CreateToken);

                if (input.DutyOrganizationUnitId != null)
                {
                    order.SetDutyOrganizationUnit(input.DutyOrganizationUnitId.Value);
                }

                //设置部门
                if (input.OrganizationUnitId != null)
                {
                    // The department is chosen in this order: the explicit input, then the current
                    // user's first unit, then the duty department, then the first duty user's
                    // first unit. Because a signed-in user takes the second branch, the last two
                    // branches apply only to requests with no current user id.
                    order.OrganizationUnitId = input.OrganizationUnitId;
                }
                else if (CurrentUser.Id != null)
                {
                    //除非配置取当兼职组织部门还是取责任部门
                    order.OrganizationUnitId =
                        (await _hdUserAppService.GetOrganizationUnitsAsync(CurrentUser.Id.Value)).FirstOrDefault()?.Id;
                }
                else if (input.DutyOrganizationUnitId != null)
                {
                    // With no current user, the duty department doubles as the owning department.
                    order.OrganizationUnitId = input.DutyOrganizationUnitId.Value;
                }
                else
                {
                    var firstDutyUser = input.DutyUsers.FirstOrDefault();
                    if (firstDutyUser != null)
                    {
                        // FirstOrDefault leaves OrganizationUnitId null when the first duty user
                        // belongs to no unit.
                        order.OrganizationUnitId =
                            (await _hdUserAppService.GetOrganizationUnitsAsync(firstDutyUser.UserId)).FirstOrDefault()?.Id;
                    }
                }
                //关联的知识库文章
                if (!input.Articles.IsNullOrEmpty())
                {
                    foreach (var article in input.Articles)
                    {
                        order.AddArticle(article.ArticleId, article.ArticleTitle);
                    }

                }

                //是否暂停工单
                if (input.Paused)
                {
                    // A paused request stops the order right after it is built in the Wait status.
                    order.Stop();
                }

                order.SetContactType(input.ContactType);
                //设置位置
                order.SetPosition(input.Position);
                //设置设备
                if (input.Device != null)
                {
                    // A device with a non-empty id is resolved through AssetAndDeviceManager.
                    // Otherwise the typed code and name are stored with no asset or device id.
                    if (input.Device.Id.HasValue && input.Device.Id != Guid.Empty)
                    {
                        var assetDevice = await AssetAndDeviceManager.FindAsync(input.Device.Id.Value);
                        // If the lookup returns null, all four device fields become null while the
                        // fault time is still recorded.
                        order.SetDevice(
                            assetDevice?.AssetId,
                            assetDevice?.DeviceId,
                            assetDevice?.DeviceCode,
                            assetDevice?.DeviceName, input.Device.FaultTime);
                        // The raw input device is also kept in the "device" extra property.
                        order.SetProperty("device", input.Device);
                        // The device's position only fills a blank order position, so a position
                        // given in the input wins.
                        if (order.Position.IsNullOrWhiteSpace())
                        {
                            order.SetPosition(assetDevice?.Position);
                        }
                    }
                    else
                    {
                        order.SetDevice(null, null, input.Device.DeviceCode, input.Device.DeviceName, input.Device.FaultTime);
                    }

                }
                //设置计划开始时间
                if (input.PlanStartTime != null)
                {
                    order.SetPlanStartTime(input.PlanStartTime.Value, input.PlanStartTimeReason);
                }

                if (order.PlanStartTime == null)
                {
                    // When no plan start time was given, it defaults to the current local time.
                    order.SetPlanStartTime(DateTime.Now, input.PlanStartTimeReason);
                }
                //设置计划完成时间
                if (input.PlanEndTime != null)
                {
                    // An explicit end time takes precedence, and in that case TimeLimit is not
                    // recorded.
                    order.SetPlanEndTime(input.PlanEndTime.Value);
                }
                else if (input.TimeLimit != null)
                {
                    order.SetTimeLimit(input.TimeLimit.Value);
                    // TimeLimit is counted in hours from the plan start; for example, a start at
                    // 09:00 with TimeLimit 4 gives an end at 13:00. PlanStartTime has a value here
                    // because of the default set above.
                    order.SetPlanEndTime(order.PlanStartTime.Value.AddHours(input.TimeLimit.Value));
                }

                //设置工单来源
                if (input.SourceId != null)
                {
                    order.SetSource(input.SourceId, input.SourceName);
                }

                //设置额外附属表单
                if (input.ExtraForms != null)
                {
                    foreach (var form in input.ExtraForms)
                    {
                        // Each extra form gets its own form instance tied to the order id, and the
                        // instance id rather than the form id is stored on the order.
                        var formResult = await GetFormInstance(form.FormId, order.Id);
                        order.AddExtraForm(formResult.Id, form.Name, form.NeedAudit, form.Necessary);
                    }
                }

                //设置业务
                if (input.BusinessType != null)
                {
                    order.SetBusiness(input.BusinessType.Value, input.BusinessKey);
                }

                //设置关联的专项工单
                if (!input.LinkTodos.IsNullOrEmpty())
                {
                    foreach (var todo in input.LinkTodos)
                    {
                        order.AddCompleteTodo(todo.TodoItemId, todo.Title, todo.OrderProcessRecordId);
                    }
                }

                //审批人

                if (!input.Auditor.IsNullOrWhiteSpace())
                {
                    order.SetAuditor(input.Auditor);
                }

                // From here on the order returned by the manager is used, including for linking
                // the dynamic form instance.
                order = await _orderManager.CreateAsync(order);
                if (input.DynamicFormId != null)
                {
                    var instanceDto = await SetOrderFormInstance(input.DynamicFormId.Value, order);
                    if (!input.FormDatas.IsNullOrEmpty())
                    {
                        // Form data is written only when a dynamic form is set and data was sent;
                        // each value in ExtraProperties is boxed to object for the dictionary.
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
                // The commit makes the order visible to the second unit of work.
                await uow.CompleteAsync();
            }
            #endregion

            #region 分派工单
            using (var uow = UnitOfWorkManager.Begin(true))
            {
                // The order is reloaded with its details inside the new unit, so later changes are
                // tracked there.
                var dbOrder = await _orderRepository.GetAsync(order.Id, true);
                // All organization units are fetched once, so each duty user's department name is
                // found in memory instead of by a query per user.
                var organizationUnitsResult = await GetAllOrganizationUnitsAsync();
                //责任人
                if (!input.DutyUsers.IsNullOrEmpty())
                {
                    //添加责任人
                    var dutyUsers = input.DutyUsers.Select(x => new WithUserId(x.UserId, x.OrganizationUnitId))
                        .ToList();
                    foreach (var dutyUser in dutyUsers)
                    {
                        //分配人员名称和部门
                        var userInfo = await _userMapper.MapByIdAsync(dutyUser.UserId);
                        // The name stays null when the user mapper finds no user, and the display
                        // name stays null when the unit is not in the fetched list.
                        dutyUser.UserName = userInfo?.GetFullName();
                        if (dutyUser.OrganizationUnitId != null)
                        {
                            var organizationUnitDto =
                                organizationUnitsResult.Items.FirstOrDefault(x => x.Id == dutyUser.OrganizationUnitId);
                            dutyUser.OrganizationUnitDisplay = organizationUnitDto?.DisplayName;
                        }

                    }

                    await _orderManager.AddDutyUsers(dbOrder, dutyUsers);
                    // Saving here writes the duty-user changes before processes are looked up by
                    // order and user in the supplement loop.
                    await uow.SaveChangesAsync();
                    //添加补录记录 
                    var supplementRecords = input.SupplementRecords;
                    // Records are grouped by duty user. Each record becomes a Sign-type process
                    // record on that user's process, carrying its extra properties and tags, and
                    // the process is marked Completed; for example, two records for A give two
                    // records on A's one process.
                    foreach (var g in supplementRecords.GroupBy(x => x.DutyUserId))
                    {
                        var orderProcess = await _orderProcessManager.GetProcessAsync(dbOrder.Id, g.Key);
                        foreach (var processRecord in g)
                        {
                            // The co-workers passed to the process record are the record's
                            // DutyWithUsers ids with duplicates removed.
                            var orderProcessRecord = await _orderProcessManager.ProcessOrderAsync(dbOrder.Id, orderProcess.Id
                                    , g.Key
                                    , orderProcess.CurrentProcessorOrganizationUnitId,
                                    OrderProcessRecordType.Sign,
                                    processRecord.Text,
                                    processRecord.ProcessInfo,
                                    processRecord.FileToken,
                                    processRecord.StartTime,
                                    processRecord.FinishTime,
                                    null,
                                    null
                                , processRecord.DutyWithUsers.Select(x => x.UserId).Distinct().ToList());
                            foreach (var extraProperty in processRecord.ExtraProperties)
                            {
                                orderProcessRecord.SetProperty(extraProperty.Key, extraProperty.Value);
                            }

                            foreach (var tag in processRecord.Tags)
                            {
                                orderProcessRecord.AddTag(tag);
                            }

                            await _orderProcessRecordRepository.UpdateAsync(orderProcessRecord);
                        }
                        orderProcess.SetStatus(ProcessStatus.Completed);
                    }
                    await uow.SaveChangesAsync();
                }
                else
                {
                    if (input.DutyOrganizationUnitId == null)
                    {
                        throw new UserFriendlyException("必须指定责任对象");
                    }
                    // With no duty users, responsibility is set on the duty department instead.
                    dbOrder.SetDutyOrganizationUnit(input.DutyOrganizationUnitId.Value);
                    // At most 100 members of the duty department are fetched, and each one not
                    // already a copy-to user is added with the duty department as their unit.
                    var identityUsers =
                        await _hdOrganizationUnitLookupAppService.GetMembersAsync(input.DutyOrganizationUnitId.Value,
                         new HdGetIdentityUsersInput()
                         {
                             MaxResultCount = 100
                         });
                    foreach (var item in identityUsers.Items)
                    {
                        if (!input.CopyToUsers.Any(x => x.UserId == item.Id))
                        {
                            input.CopyToUsers.Add(new WithUserIdDto(item.Id, input.DutyOrganizationUnitId.Value));
                        }
                    }
                }
                //工单标签
                await _orderManager.SetTagsAsync(dbOrder, input.Tags);
                //添加附件
                await _orderManager.AddAttachments(dbOrder, input.FileTokens);
                //抄送人
                await _orderManager.CopyToUsers(dbOrder, ObjectMapper.Map<List<WithUserIdDto>, List<WithUserId>>(input.CopyToUsers));

                //补录
                if (input.IsSupplement)
                {
                    // A supplement order records the real start and end times reported by the
                    // caller.
                    dbOrder.SetRealStartEndTime(input.RealStartTime, input.RealEndTime);
                    Logger.LogInformation("判断发起故障分析流程还是多级审批");
                    // Fault analysis starts only when its workflow is enabled, the order has a
                    // device, and the resolved device has a DeviceId and is marked crucial.
                    if (await _workflowDefinitionManager.IsEnabledAsync("work-order.fault.analysis"))
                    {
                        Logger.LogInformation("故障分析流程已启用");
                        //是否重要设备发起故障流程
                        if (dbOrder.DeviceId != null && dbOrder.DeviceId != Guid.Empty)
                        {
                            var device = await AssetAndDeviceManager.FindAsync(input.Device.Id.Value);

                            if (device != null && device.DeviceId != null && device.IsCrucial)
                            {
                                Logger.LogInformation("尝试发起故障分析Java流程");
                                var instanceDto = await _abpFlowableHelper.TryStartWorkOrderFaultAnalysisFlowInstanceAsync(
                                    dbOrder, device.DeviceId.Value,
                                    device.DeviceCode,
                        device.DeviceName, device.AssetId, device.Position);
                                // The workflow's definition key and instance id are stored on the
                                // order.
                                dbOrder.SetWorkflowTemplate(instanceDto.ProcessDefinitionKey
                                , instanceDto.ProcessInstanceId);
                                // A running fault-analysis workflow leaves the order in the
                                // started status; its callback then ends or audits the order.
                                dbOrder.SetStatus(OrderStatus.Start, input.RealEndTime);
                                // The device fields are rewritten from the fresh lookup, while the
                                // fault time already on the order is kept.
                                dbOrder.SetDevice(device?.AssetId,
                                                device?.DeviceId,
                                                device?.DeviceCode,
                                                device?.DeviceName
                                                , dbOrder.FaultTime);
                                // The start of the fault-analysis workflow is recorded in the
                                // order log under the current user and the workflow instance id.
                                await _orderLogManager.LogAsync(dbOrder.Id, CurrentUser.GetId(),
                                    OrderLogTypes.StratFaultAnalysisWorkflow, "工单发起故障分析流程。", instanceDto.ProcessInstanceId);
                            }
                        }

                    }

                    //尝试发起审批流程
                    if (dbOrder.Status != OrderStatus.Start && await _workflowDefinitionManager.IsEnabledAsync("work-order.complete.order.process"))
                    {
                        Logger.LogInformation("工单完成流程已启用");
                        // This runs only when fault analysis did not set the status to Start and
                        // the audit workflow is enabled. The instance id is stored and logged only
                        // when it is non-empty, but the order moves to Start either way.
                        var instanceId = await _abpFlowableHelper.TryStartCompleteOrderAuditWorkflowAsync(dbOrder, "");
                        if (!instanceId.IsNullOrEmpty())
                        {
                            dbOrder.SetProperty("ProcessInstanceId", instanceId);
                            await _orderLogManager.LogAsync(dbOrder.Id, CurrentUser.GetId(),
                                    OrderLogTypes.StartWorkOrderCompleteAuditWorkflow, "发起工单结束审批流程",
                                    instanceId);
                        }
                        // This mirrors the fault-analysis branch, leaving the order in the started
                        // status with the real end time passed along.
                        dbOrder.SetStatus(OrderStatus.Start, input.RealEndTime);
                    }
                    else if (dbOrder.Status != OrderStatus.Start)
                    {
                        //直接转为完成
                        dbOrder.SetStatus(OrderStatus.Completed, null);
                    }

                }

                // The update is saved immediately, and the returned entity replaces the order from
                // the first unit of work.
                order = await _orderRepository.UpdateAsync(dbOrder, true);
                await uow.CompleteAsync();
            }
            #endregion

            // The order mapped here is the reloaded and updated one.
            return await MapOrderToGetDtoAsync(order);
        }


    }
}

/*
 * Runs the per-process lifecycle of a work order for the signed-in user: reading a handed-over
 * process, starting it, posting progress replies, transferring, completing or closing it, pausing
 * and restarting it, and attaching extra forms. Most actions load an order process by order and
 * process id, check that the current user is its current processor and that its status allows the
 * step, change process and order state, and append an OrderProcessRecord to the history.
 * Completing a process runs CheckOtherProcessStatus, which moves the order to Audit or Completed
 * once the order's other processes are all Completed or Closed, and may start a fault-analysis or
 * completion-audit workflow. The fault-analysis callback later finishes the completion. Pausing
 * may first go through an approval workflow before PauseOrderAsync applies it, and MapRecord
 * builds record DTOs from a short-lived order cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.AbpExtensions;
using Jalrinix.AbpExtensions.Core.EntityExtensions;
using Jalrinix.AbpExtensions.ErrorCodes;
using Jalrinix.AbpExtensions.Users;
using Jalrinix.AbpExtensions.Users.Extensions;
using Jalrinix.AbpExtensions.Users.Mapping;
using Jalrinix.AbpFlowable.Flowables;
using Jalrinix.DynamicForm.FormInstances;
using Jalrinix.KnowledgeManagement.Admin.Articles;
using Jalrinix.Todo.Items;
using Jalrinix.Todo.Items.Dtos;
using Jalrinix.WorkOrder.AbpFlowable;
using Jalrinix.WorkOrder.AssetAndDevices;
using Jalrinix.WorkOrder.FaultAnalyze.Dtos;
using Jalrinix.WorkOrder.Orders;
using Jalrinix.WorkOrder.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Threading;
using Volo.Abp.Uow;
using Volo.Abp.Users;

namespace Jalrinix.WorkOrder.Processing
{
    /// <summary>
    /// Class-level authorization means every action needs an authenticated user; most actions also
    /// demand a named permission.
    /// </summary>
    [Authorize]
    public class OrderProcessAppService : WorkOrderAppService, IOrderProcessAppService
    {
        private readonly IOrderManager _orderManager;
        private readonly IOrderProcessManager _orderProcessManager;
        private readonly IOrderProcessRepository _orderProcessRepository;
        private readonly IOrderProcessRecordRepository _orderProcessRecordRepository;
        private readonly IUserMapper _userMapper;

        /// <summary>
        /// Resolved lazily on first access; used only by PauseOrderAsync to get the display name of
        /// the pausing user.
        /// </summary>
        private IHdUserAppService _hdUserAppService => LazyServiceProvider.LazyGetRequiredService<IHdUserAppService>();
        private readonly IOrderRepository _orderRepository;
        private readonly IOrderTransformationRepository _orderTransformationRepository;
        private readonly IOrderLogManager _orderLogManager;
        private readonly IFormInstanceAppService _formInstanceAppService;
        private readonly IOrderPauseRecordRepository _orderPauseRecordRepository;
        private readonly ITodoItemAppService _todoItemAppService;
        private readonly IAbpFlowableHelper _abpFlowableHelper;
        private readonly IArticleManagementAppService _articleManagementAppService;
        private readonly Volo.Abp.EventBus.Distributed.IDistributedEventBus _distributedEventBus;
        /// <summary>
        /// Order cache keyed by the order id string; read only through GetOrderFromCacheAsync.
        /// </summary>
        protected Volo.Abp.Caching.IDistributedCache<Jalrinix.WorkOrder.Orders.Order> OrderDistributedCache { get; }
        /// <summary>
        /// Settable public property, so it is filled by property injection rather than the
        /// constructor; ReplyOrderAsync uses it to resolve spare-part entity references.
        /// </summary>
        public EntityTypeHelper EntityTypeHelper { get; set; }
        protected Jalrinix.AbpFlowable.BusinessTypes.Options.BusinessTypeOptions BusinessTypeOptions => LazyServiceProvider
            .LazyGetRequiredService<IOptions<Jalrinix.AbpFlowable.BusinessTypes.Options.BusinessTypeOptions>>().Value;

        /// <summary>
        /// Lazily resolved; CheckOtherProcessStatus uses it to look up the order's device when
        /// deciding whether a fault analysis is needed.
        /// </summary>
        protected IAssetAndDeviceManager AssetAndDeviceManager =>
            LazyServiceProvider.LazyGetRequiredService<IAssetAndDeviceManager>();
        /// <summary>
        /// Answers, by workflow key, whether a workflow is enabled; the keys used here select fault
        /// analysis, completion audit and pause approval.
        /// </summary>
        private readonly Jalrinix.Basals.Workflows.IWorkflowDefinitionManager
            _workflowDefinitionManager;
        public OrderProcessAppService(
            IUserMapper userMapper,
            IOrderManager orderManager,
            IOrderProcessRepository orderProcessRepository,
            IOrderProcessManager orderProcessManager,
            IOrderProcessRecordRepository orderProcessRecordRepository,
            IOrderRepository orderRepository,
            IOrderTransformationRepository orderTransformationRepository,
            IOrderLogManager orderLogManager,
            IFormInstanceAppService formInstanceAppService,
            IOrderPauseRecordRepository orderPauseRecordRepository,
            ITodoItemAppService todoItemAppService,
            Volo.Abp.Caching.IDistributedCache<Order> distributedCache,
            Jalrinix.Basals.Workflows.IWorkflowDefinitionManager workflowDefinitionManager,
            IAbpFlowableHelper abpFlowableHelper,
            IArticleManagementAppService articleManagementAppService,
            Volo.Abp.EventBus.Distributed.IDistributedEventBus distributedEventBus)
        {
            _orderManager = orderManager;
            _orderLogManager = orderLogManager;
            _userMapper = userMapper;
            _orderProcessRecordRepository = orderProcessRecordRepository;
            _orderProcessRepository = orderProcessRepository;
            _orderProcessManager = orderProcessManager;
            _orderRepository = orderRepository;
            _orderTransformationRepository = orderTransformationRepository;
            _formInstanceAppService = formInstanceAppService;
            _orderPauseRecordRepository = orderPauseRecordRepository;
            _todoItemAppService = todoItemAppService;
            OrderDistributedCache = distributedCache;
            _workflowDefinitionManager = workflowDefinitionManager;
            _abpFlowableHelper = abpFlowableHelper;
            _articleManagementAppService = articleManagementAppService;
            _distributedEventBus = distributedEventBus;
        }

        /// <summary>
        /// Marks the last transformation as viewed, saves it, then inserts a Read record for the
        /// current user. If startTime is null, the current clock time is used. The Id!.Value access
        /// throws when there is no signed-in user id.
        /// </summary>
        private async Task ReadOrder(Guid orderId, Guid processId, DateTime? startTime, OrderTransformation lastTransform)
        {
            // The Viewed flag must be saved here because ReadOrderAsync and ProcessingOrderAsync
            // both check it, which keeps a read from being recorded twice for the same hand-over.
            lastTransform.View();
            await _orderTransformationRepository.UpdateAsync(lastTransform);

            //生成阅读记录
            var record = new OrderProcessRecord(GuidGenerator.Create(), orderId, this.CurrentUser.Id!.Value,
                OrderProcessRecordType.Read, processId, startTime ?? Clock.Now, null, null, null,
                null, CurrentTenant.Id);
            record.SetProcessInfo(
                $"【{CurrentUser.GetFullName()}】查看了信息");
            await _orderProcessRecordRepository.InsertAsync(record);
        }

        /// <summary>
        /// Call this after the current process has been completed. It decides the order outcome
        /// only when isClose is false and every other process of the order is Completed or Close.
        /// The order is saved at the end in every case, even when nothing changed.
        /// </summary>
        private async Task CheckOtherProcessStatus(Order order, Guid processId, bool isClose = false, DateTime? endTime = null)
        {
            var otherProcesses = await _orderProcessRepository.GetOthersAsync(order.Id, processId);
            // All() returns true on an empty sequence, so an order with a single process goes
            // straight into the completion decision.
            if (otherProcesses.All(x => x.ProcessStatus is ProcessStatus.Completed or ProcessStatus.Close) && !isClose)
            {
                Logger.LogInformation("判断发起故障分析流程还是多级审批");
                // Fault analysis starts only when its workflow is enabled, the order has a
                // non-empty DeviceId, that asset is found, the asset has a DeviceId, and it is
                // marked crucial.
                if (await _workflowDefinitionManager.IsEnabledAsync("work-order.fault.analysis"))
                {
                    Logger.LogInformation("故障分析流程已启用");
                    if (order.DeviceId != null && order.DeviceId != Guid.Empty)
                    {
                        var assetAndDeviceData = await AssetAndDeviceManager.FindAsync(order.DeviceId.Value);
                        if (assetAndDeviceData != null)
                        {
                            if (assetAndDeviceData.DeviceId != null && assetAndDeviceData.IsCrucial)
                            {
                                Logger.LogInformation("尝试发起故障分析Java流程");
                                var instanceDto = await _abpFlowableHelper
                                    .TryStartWorkOrderFaultAnalysisFlowInstanceAsync(order, (Guid)assetAndDeviceData.DeviceId,
                                        assetAndDeviceData?.DeviceCode, assetAndDeviceData?.DeviceName,
                                        assetAndDeviceData?.AssetId, assetAndDeviceData?.Position);

                                // Stores the workflow definition key and instance id on the order,
                                // puts the order into Audit with the given end time, refreshes its
                                // device fields from the asset data, and logs the start of the
                                // workflow.
                                order.SetWorkflowTemplate(instanceDto.ProcessDefinitionKey, instanceDto.ProcessInstanceId);
                                order.SetStatus(OrderStatus.Audit, endTime: endTime);
                                order.SetDevice(assetAndDeviceData?.AssetId, assetAndDeviceData?.DeviceId, assetAndDeviceData?.DeviceCode, assetAndDeviceData?.DeviceName, order.FaultTime);
                                await _orderLogManager.LogAsync(order.Id, CurrentUser.GetId(),
                                    OrderLogTypes.StartFaultAnalysisFlowable, "工单发起故障分析流程。", instanceDto.ProcessInstanceId);
                            }
                        }
                    }
                }

                //故障分析流程进行中时，由其回调继续完成流程
                if (order.Status != OrderStatus.Audit && await _workflowDefinitionManager.IsEnabledAsync("work-order.complete.order.process"))
                {
                    Logger.LogInformation("工单完成流程已启用");
                    // Returns the started workflow instance id; a null or empty value means no
                    // workflow instance was recorded.
                    var pid = await _abpFlowableHelper.TryStartCompleteOrderAuditWorkflowAsync(order);
                    if (!pid.IsNullOrEmpty())
                    {
                        order.SetProperty("ProcessInstanceId", pid);
                        await _orderLogManager.LogAsync(order.Id, CurrentUser.GetId(), OrderLogTypes.FlowStarted, "发起工单结束审批流程", pid);
                    }
                
                    // The order enters Audit whenever the completion-audit workflow is enabled,
                    // even when no instance id came back.
                    order.SetStatus(OrderStatus.Audit, endTime: endTime);
                }
                else if (order.Status != OrderStatus.Audit)
                {
                    // With neither workflow in play, the order completes directly, and no end time
                    // is passed.
                    order.SetStatus(OrderStatus.Completed);
                }
            }

            // Saved with autoSave true in every branch, including when other processes are still
            // open or isClose is set.
            await _orderRepository.UpdateAsync(order, true);
        }

        private ProcessOrderRecordDto MapRecord(OrderProcessRecord record)
        {
            var processOrderRecord = ObjectMapper.Map<OrderProcessRecord, ProcessOrderRecordDto>(record);
            try
            {
                processOrderRecord.Tags = record.Tags.Select(x => x.Tag).ToList();
                // Blocks synchronously on the async cache call. GetRecordsAsync calls MapRecord
                // for every record on a page, and the cache keeps this from reloading the order
                // for each one.
                var order = AsyncHelper.RunSync(() => GetOrderFromCacheAsync(record.OrderId));
                processOrderRecord.CompleteTodos = order.CompleteTodos
                    .Where(x => (x.OrderProcessRecordId != null && x.OrderProcessRecordId.Value == processOrderRecord.Id)).Select(x =>
                        ObjectMapper.Map<OrderCompleteTodo, OrderCompleteTodoDto>(x)).ToList();
                processOrderRecord.SpareParts = order.SpareParts
                    .Where(x => (x.OrderProcessRecordId != null && x.OrderProcessRecordId.Value == processOrderRecord.Id)).Select(x =>
                        ObjectMapper.Map<OrderSparePart, OrderSparePartDto>(x)).ToList();
            }
            catch (Exception e)
            {
                Logger.LogInformation("工单处理记录映射出现问题：" + e.Message);
            }
            return processOrderRecord;
        }

        /// <summary>
        /// On a cache miss, the factory loads the order with FindAsync. The entry expires 15
        /// seconds after it was added, so reads within that window get the earlier snapshot.
        /// </summary>
        private async Task<Order> GetOrderFromCacheAsync(Guid id)
        {
            return await OrderDistributedCache.GetOrAddAsync(id.ToString(), async () => await _orderRepository.FindAsync(id),
                () => new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(15)
                });
        }

        /// <summary>
        /// Records a read only when a last transformation exists, its next processor is the current
        /// user, and it is not yet viewed. In every other case it returns without error.
        /// </summary>
        [Authorize("WorkOrder.Process.Read")]
        [UnitOfWork]
        public async Task ReadOrderAsync(ProcessingStatus input)
        {
            var lastTransform = await _orderTransformationRepository.GetLastAsync(input.ProcessId);
            if (lastTransform == null)
            {
                return;
            }

            if (lastTransform.NextProcessor != CurrentUser.GetId())
            {
                return;
            }

            if (lastTransform.Viewed)
            {
                return;
            }

            await ReadOrder(input.OrderId, input.ProcessId, input.StartTime, lastTransform);
        }

        /// <summary>
        /// Starts work on a process. A missing process returns silently. The order must be started
        /// and in Created or Doing. The order is then set to Doing with a real start time, and the
        /// processor and status checks follow. A failed check throws and ends the unit of work
        /// without completing it.
        /// </summary>
        [Authorize("WorkOrder.Process.Processing")]
        [UnitOfWork]
        public async Task ProcessingOrderAsync(ProcessingStatus input)
        {
            var process = await _orderProcessRepository.FindAsync(input.ProcessId);

            if (process == null)
            {
                return;
            }

            var order = await _orderRepository.FindAsync(input.OrderId, false);

            if (!order.Started)
            {
                throw new UserFriendlyException(this.L["OrderNotStarted"]);
            }

            if (order.Status is not (OrderStatus.Created or OrderStatus.Doing))
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.OrderCannotProcess);
            }

            // Sets the real start from the input, or from local DateTime.Now when the input has
            // none.
            order.SetRealStartEndTime(input.StartTime ?? DateTime.Now);
            order.SetStatus(OrderStatus.Doing);

            await _orderRepository.UpdateAsync(order);


            if (process.CurrentProcessor != CurrentUser.GetId())
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.OrderProcessNotFound);
            }
            //处理已读事宜
            var lastTransform = await _orderTransformationRepository.GetLastAsync(input.ProcessId);

            if (lastTransform == null)
            {
                return;
            }

            // Starting work also counts as viewing the hand-over, so the read is recorded here if
            // it has not been already.
            if (!lastTransform.Viewed)
            {
                if (lastTransform.NextProcessor != null)
                {
                    if (lastTransform.NextProcessor.Value == CurrentUser.GetId())
                    {
                        await ReadOrder(process.OrderId, process.Id, Clock.Now, lastTransform);
                    }
                }
            }

            // Only a process still in Default may start; Processing, Pause, Completed or Close all
            // raise OrderProcessIsProcessing.
            if (process.ProcessStatus != ProcessStatus.Default)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.OrderProcessIsProcessing);
            }

            process.SetStatus(ProcessStatus.Processing);
            process.SetStartTime(input.StartTime ?? Clock.Now);
            // Saved with autoSave so the Processing state is flushed before the start record is
            // inserted.
            await _orderProcessRepository.UpdateAsync(process, true);

            // The record keeps input.StartTime as given, which may be null, while the process
            // start time above falls back to the clock.
            var record = new OrderProcessRecord(GuidGenerator.Create(), process.OrderId, CurrentUser.GetId(),
                OrderProcessRecordType.Flow, process.Id, input.StartTime, null,
                process.CurrentProcessorOrganizationUnitId, null, null, CurrentTenant.Id);
            record.SetProcessInfo(
                $"【{CurrentUser.GetFullName()}】开始处理");
            await _orderProcessRecordRepository.InsertAsync(record);
        }

        /// <summary>
        /// Posts a progress reply as a Process-type record without changing the process status. It
        /// also attaches extra properties, tags, duty users, knowledge articles and spare parts to
        /// the record or order, then returns the mapped record.
        /// </summary>
        [Authorize("WorkOrder.Process.Remark")]
        [UnitOfWork]
        public async Task<ProcessOrderRecordDto> ReplyOrderAsync(ReplyOrderInput input)
        {
            // The Id!.Value access throws when there is no signed-in user id.
            var uid = this.CurrentUser.Id!.Value;

            var order = await _orderRepository.FindAsync(input.OrderId);

            //故障时间有更改
            if (input.RealStartTime != null)
            {
                // Changes only the real start time and keeps the order's existing RealEndTime.
                order.SetRealStartEndTime(input.RealStartTime.Value, order.RealEndTime);
            }

            var orderProcess = await _orderProcessRepository.GetAsync(input.OrderId, input.ProcessId) ?? throw new JalrizoUserFriendlyException(ErrorDescriber.OrderProcessNotFound);
            // input.DutyWithUsers must be non-null here because it is projected directly. The
            // record gets the distinct user ids, for example [u1, u1, u2] becomes [u1, u2].
            var record = await _orderProcessManager.ProcessOrderAsync(input.OrderId, input.ProcessId, uid,
                orderProcess.CurrentProcessorOrganizationUnitId, OrderProcessRecordType.Process, input.Text,
                input.ProcessInfo, input.FileToken, input.StartTime, input.FinishTime,
                dutyWithUsers: input.DutyWithUsers.Select(x=>x.UserId).Distinct().ToList());

            // Copies every input extra property onto the record; a key that already exists is
            // overwritten.
            input.ExtraProperties.Each(x =>
            {
                record.SetProperty(x.Key, x.Value);
            });

            if (input.Tags != null)
            {
                foreach (var tag in input.Tags)
                {
                    record.AddTag(tag);
                }
            }

            // Persists the properties and tags added after the record was created.
            await _orderProcessRecordRepository.UpdateAsync(record);

          
            if (order != null && !input.DutyWithUsers.IsNullOrEmpty())
            {
                // The order manager receives the full list with organization units, duplicates
                // included; only the record's id list was de-duplicated.
                var dutyUsers = input.DutyWithUsers.Select(x => new WithUserId
                {
                    UserId = x.UserId,
                    OrganizationUnitId = x.OrganizationUnitId
                }).ToList();
                await this._orderManager.AddDutyWithUsers(order, uid, dutyUsers);
            }

            //知识文章
            if (order != null && !input.Articles.IsNullOrEmpty())
            {
                foreach (var createOrderKnowledgeAttachmentDto in input.Articles)
                {
                    order.AddArticle(createOrderKnowledgeAttachmentDto.ArticleId, createOrderKnowledgeAttachmentDto.ArticleTitle);
                }

                // Also registers the articles as referenced by this order in the knowledge
                // service, using the order id string, its title and Order's full type name.
                await _articleManagementAppService.ReferenceAsync(new ArticleReferenceCreateDto()
                {
                    ArticleIds = input.Articles.Select(x => x.ArticleId).ToList(),
                    EntityId = order.Id.ToString(),
                    EntityName = order.Title,
                    EntityTypeName = typeof(Order).FullName!
                });
            }

            //备件
            if (order != null && !input.SpareParts.IsNullOrEmpty())
            {
                // Each spare part carries record.Id, which is how MapRecord later finds the parts
                // that belong to this reply.
                var parts = new List<OrderSparePart>();
                foreach (var addOrderSparePartDto in input.SpareParts)
                {
                    var orderSparePart = new OrderSparePart(GuidGenerator.Create(), order.Id,
                        addOrderSparePartDto.SparePartId, addOrderSparePartDto.Name, addOrderSparePartDto.Code,
                        addOrderSparePartDto.Count, addOrderSparePartDto.Specification, addOrderSparePartDto.Unit,
                        record.Id);
                    // An entity link is set only when both EntityId and EntityTypeName are given.
                    // EntityTypeHelper supplies the id and type name that are stored, while the
                    // display name comes from the input.
                    if (addOrderSparePartDto.EntityId!=null)
                    {
                        if (addOrderSparePartDto.EntityTypeName != null)
                        {
                            var et = this.EntityTypeHelper.GetEntityTypeDto(addOrderSparePartDto.EntityTypeName,
                                addOrderSparePartDto.EntityId.Value);
                            orderSparePart.SetEntity(et.EntityId, et.EntityTypeName, addOrderSparePartDto.EntityName);
                        }
                    }

                    parts.Add(orderSparePart);
                }

                await this._orderManager.AddSpareParts(order, parts);
            }


            return MapRecord(record);
        }

        /// <summary>
        /// Handles transfer, completion and closing of a process, chosen by ProcessType. Every path
        /// writes one Flow record with the built message. Only the current processor of a
        /// Processing process may call this.
        /// </summary>
        [Authorize("WorkOrder.Process.TransForm")]
        [UnitOfWork]
        public async Task<ProcessOrderRecordDto> ProcessAsync(ProcessOrderInput input)
        {
            if (!input.FinishTime.HasValue)
            {
                // A missing FinishTime defaults to now, so later steps always have a finish time.
                input.FinishTime = Clock.Now;
            }
            var uid = this.CurrentUser.Id!.Value;
            var order =await _orderRepository.GetAsync(input.OrderId);

            //信息验证
            if (input.Together.Any(x => x == uid))
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.TogetherCannotContainYourself);
            }

            if (!input.StartTime.HasValue)
            {
                if (!input.FinishTime.HasValue)
                {
                    throw new JalrizoUserFriendlyException(ErrorDescriber.ParamsError);
                }
            }

            var process = await _orderProcessRepository.GetAsync(input.OrderId, input.ProcessId)
                          ?? throw new JalrizoUserFriendlyException(ErrorDescriber.OrderProcessNotFound);
            // A Default, paused, completed or closed process is rejected with the same
            // YouAreNotProcessor error as a different user.
            if (process.CurrentProcessor != uid ||
                process.ProcessStatus != ProcessStatus.Processing)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.YouAreNotProcessor);
            }

            // The next processor joins the order channel before the branch is chosen, so this also
            // happens for Complete when NextProcessor is set.
            if (input.NextProcessor != null)
            {
                //加入chanel
                await this.OrderHelper.JoinToChannelAsync(process.OrderId, input.NextProcessor.Value);
            }

            // Accumulates the text for the Flow record; the Close branch replaces it entirely.
            var msg = "【处理工单】";

            //流转工单
            if (input.ProcessType == ProcessOrderConsts.ProcessType.Transform)
            {//指派工单
                // A Transform without NextProcessor changes nothing here but still writes a Flow
                // record below.
                if (input.NextProcessor != null)
                {
                    var user = await _userMapper.MapByIdAsync(input.NextProcessor.Value);
                    msg += $"【{CurrentUser.GetFullName()}】流转工单给【{user?.GetFullName()}】";
                
                    var processes = await _orderProcessRepository.GetListAsync(process.OrderId);

                    // The current process is excluded before the check. For example, with process
                    // A held by X and process B held by Y, X transferring A to Y throws
                    // CannotAppointProcessor.
                    processes.RemoveAll(x => x.Id == process.Id);
                    if (processes.Select(x => x.CurrentProcessor).Any(x => x == input.NextProcessor))
                    {
                        throw new JalrizoUserFriendlyException(ErrorDescriber.CannotAppointProcessor);
                    }

                    await _orderProcessManager.TransformAsync(process, input.NextProcessor.Value, input.NextProcessorOrganizationUnitId, input.StartTime, input.FinishTime);
                }
            }

            //完成工单
            if (input.ProcessType == ProcessOrderConsts.ProcessType.Complete)
            {
                // Complete with NextProcessor equal to the caller only adds progress text and
                // leaves the process Processing. With any other non-null NextProcessor, this
                // branch adds no text and completes nothing.
                if (input.NextProcessor != null)
                {
                    if (input.NextProcessor.Equals(uid))
                    {
                        msg += $"【{CurrentUser.GetFullName()}】更新了处理进度。";
                    }
                }

                // Real completion happens only when NextProcessor is null. The order's real end
                // time is set to now, the process is completed, the order outcome is evaluated,
                // and a user-location event is published with the order and tenant ids.
                if (input.NextProcessor == null)
                {
                    msg += $"【{CurrentUser.GetFullName()}】完成了工单！";
                    order.SetRealStartEndTime(order.RealStartTime, DateTime.Now);
                    await _orderProcessManager.CompleteOrderProcessAsync(process, input.StartTime,
                        input.FinishTime);
                    // isClose is false, and FinishTime becomes the order's end time if the order
                    // moves to Audit.
                    await CheckOtherProcessStatus(order, process.Id, false, input.FinishTime);
                    Logger.LogInformation("发起工单用户位置事件");
                    await this._distributedEventBus.PublishAsync(new OrderUserLocationEto
                    {
                        OrderId = input.OrderId,
                        TenantId = CurrentTenant.Id,
                    });
                }
            }

            //关闭工单
            if (input.ProcessType == ProcessOrderConsts.ProcessType.Close)
            {
                if (process.ProcessStatus == ProcessStatus.Completed || process.ProcessStatus == ProcessStatus.Close)
                {
                    throw new UserFriendlyException("工单当前状态不允许关闭！");
                }

                // Closing sets the order's real end time, but this method does not call
                // CheckOtherProcessStatus, so the order status is not recomputed here.
                msg = $"【关闭工单】【{CurrentUser.GetFullName()}】关闭了工单！";
                order.SetRealStartEndTime(order.RealStartTime, DateTime.Now);
                await _orderProcessManager.CloseOrderProcessAsync(process);
            }

            // Example message for a transfer: the process prefix followed by the caller's name and
            // the receiver's name. For a self-update, the progress text is appended after the
            // prefix instead.
            var record = await _orderProcessManager.ProcessOrderAsync(input.OrderId, input.ProcessId, uid, input.OrganizationUnitId,
                OrderProcessRecordType.Flow, input.Remark,
                msg, input.FileToken, input.StartTime, input.FinishTime, input.NextProcessor,
                input.NextProcessorOrganizationUnitId,
                input.DutyWithUsers.Select(x => x.UserId).Distinct().ToList());

            // Adds duty users to the order the same way ReplyOrderAsync does.
            if (order!=null && !input.DutyWithUsers.IsNullOrEmpty())
            {
                var dutyUsers = input.DutyWithUsers.Select(x => new WithUserId
                {
                    UserId = x.UserId,
                    OrganizationUnitId = x.OrganizationUnitId
                }).ToList();
                await this._orderManager.AddDutyWithUsers(order, uid, dutyUsers);
            }

            // Saved without autoSave; the change is flushed with the order save below or when the
            // unit of work completes.
            if (input.ProcessTags != null)
            {
                foreach (var tag in input.ProcessTags)
                {
                    record.AddTag(tag);
                }

                await _orderProcessRecordRepository.UpdateAsync(record, false);
            }

            if (input.Todos != null)
            {
                if (input.Todos.Any())
                {
                    // The CompleteTodos collection is loaded first, so CompleteTodo works against
                    // the order's existing entries.
                    await _orderRepository.EnsureCollectionLoadedAsync(order, x => x.CompleteTodos);
                    foreach (var orderLinkTodoDto in input.Todos)
                    {
                        order.CompleteTodo(orderLinkTodoDto.TodoItemId, orderLinkTodoDto.Title, record.Id);
                        await _todoItemAppService.CompleteItemAsync(new CompleteTodoDto()
                        {
                            Id = orderLinkTodoDto.TodoItemId,
                            OrderCode = order.Code,
                            Remark = input.Remark ?? CurrentUser.GetFullName() + "在处理工单【" + order.Title + "】时完成"
                        });
                    }
                }
            }

            // Here articles are only added to the order; unlike ReplyOrderAsync, no reference is
            // registered with the knowledge service.
            if (order != null && !input.Articles.IsNullOrEmpty())
            {
                foreach (var createOrderKnowledgeAttachmentDto in input.Articles)
                {
                    order.AddArticle(createOrderKnowledgeAttachmentDto.ArticleId, createOrderKnowledgeAttachmentDto.ArticleTitle);
                }
            }

            // Saved with autoSave. On the completion path, CheckOtherProcessStatus has already
            // saved the order once.
            await _orderRepository.UpdateAsync(order, true);

            var processOrderRecord = MapRecord(record);

            // ProcessType is not part of the record, so it is copied from the input for the
            // caller.
            processOrderRecord.ProcessType = input.ProcessType;

            return processOrderRecord;
        }

        /// <summary>
        /// Callback for the fault-analysis workflow. BusinessId holds the order id string, and
        /// Guid.Parse throws FormatException if it is not a GUID. A missing id or order is only
        /// logged. Only a Complete result changes anything: the order then enters Audit when the
        /// completion-audit workflow is enabled, otherwise it becomes Completed.
        /// </summary>
        public async Task FaultAnalysisWorkflowCallbackAsync(FaultAnalysisWorkflowCallbackDto input)
        {
            if (input.BusinessId == null)
            {
                Logger.LogWarning("关键设备工单故障分析流程回调错误:BusinessId为空!");
                return;
            }

            var order = await _orderRepository.FindAsync(Guid.Parse(input.BusinessId));
            if (order == null)
            {
                Logger.LogWarning($"关键设备工单故障分析流程回调错误:工单不存在,Id={input.BusinessId}!");
                return;
            }

            if (input.Result == ProcessInstanceResult.Complete)
            {
                Logger.LogInformation($"关键设备工单故障分析流程结束:{input.Result}！");
                if (await _workflowDefinitionManager.IsEnabledAsync("work-order.complete.order.process"))
                {
                    var pid = await _abpFlowableHelper.TryStartCompleteOrderAuditWorkflowAsync(order);
                    if (!pid.IsNullOrEmpty())
                    {
                        // Stores the completion-audit instance id on the order, the same as
                        // CheckOtherProcessStatus does.
                        order.SetProperty("ProcessInstanceId", pid);
                    }

                    order.SetStatus(OrderStatus.Audit, Clock.Now);
                }
                else
                {
                    order.SetStatus(OrderStatus.Completed);
                }
            }
        }

        [UnitOfWork]
        public async Task<PagedResultDto<ProcessOrderRecordDto>> GetRecordsAsync(GetRecordsInput input)
        {
            // Maps the filter to record types: Send gives Process records, Return gives Flow
            // records, and any other value gives Process, Flow and Read.
            IList<OrderProcessRecordType> types = new List<OrderProcessRecordType>();

            switch (input.RecordType)
            {
                case GetRecordsInput.RecordTypeEnum.Send:
                    types.Add(OrderProcessRecordType.Process);
                    break;
                case GetRecordsInput.RecordTypeEnum.Return:
                    types.Add(OrderProcessRecordType.Flow);
                    break;
                default:
                    types.Add(OrderProcessRecordType.Process);
                    types.Add(OrderProcessRecordType.Flow);
                    //阅读记录
                    types.Add(OrderProcessRecordType.Read);
                    types.Add(OrderProcessRecordType.Flow);
                    break;
            }

            // Fetches one page using SkipCount and MaxResultCount. TotalCount uses the same
            // filters without paging.
            var records
                = await this._orderProcessRecordRepository.GetListAsync(input.OrderId, input.ProcessId, types.ToArray(), input.Tags, maxResultCount: input.MaxResultCount, skipCount: input.SkipCount);

            return new PagedResultDto<ProcessOrderRecordDto>
            {
                TotalCount = await _orderProcessRecordRepository.GetCountAsync(input.OrderId, input.ProcessId,
                    types.ToArray(), input.Tags),
                Items = records.Select(x => MapRecord(x)).ToList(),
            };
        }

        /// <summary>
        /// Reassigns an open process to another user. It needs both the permission and a
        /// resource-based Reassign check on the order. Default, Processing and Pause processes can
        /// be reassigned; Close and Completed cannot.
        /// </summary>
        [Authorize("WorkOrder.Order.Reassign")]
        public async Task ReassignOrderAsync(ReassignOrderDto input)
        {
            var order = await this._orderRepository.GetAsync(input.OrderId);
            await AuthorizationService.CheckAsync(order, OrderOperations.Reassign);

            var orderProcess = await this._orderProcessRepository.GetAsync(input.OrderId, input.ProcessId);

            if (orderProcess == null)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.OrderProcessNotFound);
            }

            if (orderProcess.ProcessStatus == ProcessStatus.Close ||
                orderProcess.ProcessStatus == ProcessStatus.Completed)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.OrderProcessHasProcessed);
            }

            // Both users are looked up for the record text, and the message dereferences both
            // results with the null-forgiving operator.
            var nextProcessor = await _userMapper.MapByIdAsync(input.NextProcessor);

            var userData = await _userMapper.MapByIdAsync(CurrentUser.GetId());

            // Switches the current processor first, then writes a Flow record that names the new
            // processor, and finally logs the reassignment on the order.
            await _orderProcessManager.UpdateCurrentProcessorAsync(orderProcess, input.NextProcessor,
                input.NextProcessorOrganizationUnitId);

            await this._orderProcessManager.ProcessOrderAsync(input.OrderId, input.ProcessId, CurrentUser.GetId(),
                null, OrderProcessRecordType.Flow, "",
                $"用户【{userData!.GetFullName()}】调整了当前处理人为【{nextProcessor!.GetFullName()}】！", "", null, DateTime.Now, input.NextProcessor,
                input.NextProcessorOrganizationUnitId);

            await this._orderLogManager.ReassignOrderLogAsync(order.Id, CurrentUser.GetId());
        }

        /// <summary>
        /// The caller must be the current processor of a Processing or Default process. If the
        /// pause-approval workflow is enabled, this only starts the approval, stores its id and
        /// remark, writes a record, and leaves the process unpaused. Otherwise it pauses
        /// immediately through PauseOrderAsync.
        /// </summary>
        [UnitOfWork]
        public async Task PauseAsync(PauseOrderProcessDto input)
        {
            var op = await _orderProcessRepository.GetAsync(input.OrderId, input.OrderProcessId);

            if (op == null)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.OrderProcessNotFound);
            }

            if (op.CurrentProcessor != CurrentUser.GetId() || op.ProcessStatus is not (ProcessStatus.Processing or ProcessStatus.Default))
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.YouAreNotProcessor);
            }

            //如果启用了暂停审核
            if (await _workflowDefinitionManager.IsEnabledAsync("work-order.pause.order"))
            {
                var workOrder = await _orderRepository.GetAsync(input.OrderId);
                var pid = await _abpFlowableHelper.TryStartPauseOrderAuditWorkflowAsync(workOrder, op, input.Remark);
                if (!pid.IsNullOrEmpty())
                {
                    op.SetPauseOrderProcessInstanceId(pid);
                    op.SetPauseOrderRemark(input.Remark);
                    // Saved without autoSave; the record insert below uses autoSave, which flushes
                    // both changes.
                    await _orderProcessRepository.UpdateAsync(op,false);
                    var record = new OrderProcessRecord(GuidGenerator.Create(), op.OrderId, CurrentUser.GetId(),
                        OrderProcessRecordType.Flow, op.Id, Clock.Now, null,
                        op.CurrentProcessorOrganizationUnitId, null, null, CurrentTenant.Id);
                    record.SetProcessInfo(
                        $"【{CurrentUser.GetFullName()}】发起了暂停申请。");
                    // Keeps the approval instance id on the record so this request record can be
                    // linked to its workflow.
                    record.SetProperty("AuditFlowInstanceId", pid);
                    await _orderProcessRecordRepository.InsertAsync(record, true);
                    return;
                }

                // Reached only when the approval workflow is enabled but no instance id came back.
                throw new UserFriendlyException("暂停审批流程发起失败！");
            }
            else
            {
                await PauseOrderAsync(input.OrderId,input.OrderProcessId,input.Remark);
            }
        }

        /// <summary>
        /// 暂停工单
        /// </summary>
        public async Task PauseOrderAsync(Guid workOrderId, Guid orderProcessId, string remark,Guid? userId=null)
        {
            // userId defaults to the current user. Passing another user's id is accepted only when
            // the process already has a pause-approval instance id, as the check below enforces.
            userId ??= CurrentUser.GetId();
            Volo.Abp.Users.UserData user = null;
            try
            {
                // Lookup failures are ignored; user stays null and the record text then shows an
                // empty name.
                user = await _hdUserAppService.FindByIdAsync(userId.Value);
            }
            catch (Exception)
            {

            }

            // Runs in its own new, non-transactional unit of work that is completed explicitly at
            // the end, so its changes commit separately from any unit of work of the caller.
            using var uow = UnitOfWorkManager.Begin(requiresNew: true, isTransactional: false);
            var process = await _orderProcessRepository.GetAsync(workOrderId, orderProcessId);

            // An already paused process returns without error, so repeated calls do not create
            // extra pause records.
            if (process.ProcessStatus == ProcessStatus.Pause)
            {
                return;
            }

            // For example, when userId is the processor and equals the current user, the call
            // passes. When userId is the processor but is not the current user, it passes only if
            // PauseOrderProcessInstanceId is set.
            if (process.CurrentProcessor != userId || (userId != CurrentUser.Id && process.PauseOrderProcessInstanceId.IsNullOrEmpty()))
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.YouAreNotProcessor);
            }

            // Opens a pause record with start time now and no end time; RestartAsync closes the
            // latest open one.
            var orderPauseRecord = new OrderPauseRecord(GuidGenerator.Create(), workOrderId, orderProcessId,
                Clock.Now,null,remark);

            await _orderPauseRecordRepository.InsertAsync(orderPauseRecord);

            process.SetStatus(ProcessStatus.Pause);

            var otherProcesses = (await _orderProcessRepository.GetListAsync(workOrderId)).Where(x =>
                x.Id != orderProcessId);

            // The process being paused is excluded, so the order itself is paused only when every
            // other process is paused. With a single process, All() on an empty set is true, and
            // the order pauses.
            if (otherProcesses.All(x => x.ProcessStatus == ProcessStatus.Pause))
            {
                var order = await _orderRepository.FindAsync(workOrderId);
                order.SetStatus(OrderStatus.Pause);
                await _orderRepository.UpdateAsync(order);
            }


            await _orderProcessRepository.UpdateAsync(process);

            // The record is attributed to userId, which may differ from the signed-in user.
            var record = new OrderProcessRecord(GuidGenerator.Create(), workOrderId, userId.Value,
                OrderProcessRecordType.Flow, orderProcessId, Clock.Now,
                null, null, null, null, CurrentTenant.Id);

            record.SetProcessInfo(
                $"【{user?.GetFullName()}】暂停了工单流程");

            record.SetRemark(remark);

            await _orderProcessRecordRepository.InsertAsync(record);

            await uow.CompleteAsync();
        }

        /// <summary>
        /// Resumes a paused process for its current processor. It closes the latest pause record if
        /// that record is still open, sets the process to Processing, moves the order from Pause
        /// back to Doing, and writes a Flow record. If the order is missing, nothing is changed.
        /// </summary>
        [UnitOfWork]
        public async Task RestartAsync(Guid orderProcessId)
        {
            var process = await _orderProcessRepository.FindAsync(orderProcessId);

            if (process == null)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.OrderProcessNotFound);
            }

            if (process.CurrentProcessor != CurrentUser.GetId() ||
                process.ProcessStatus != ProcessStatus.Pause)
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.YouAreNotProcessor);
            }

            if (process != null && process.ProcessStatus == ProcessStatus.Pause)
            {
                var order = await _orderRepository.FindAsync(process.OrderId);

                if (order != null)
                {
                    //有未完成的暂停记录的时候 更新暂停记录
                    var lastPauseRecord =
                        await _orderPauseRecordRepository.GetLastPauseRecordAsync(order.Id, process.Id);
                    if (lastPauseRecord != null)
                    {
                        if (lastPauseRecord.EndTime==null)
                        {
                            lastPauseRecord.SetEndTime(Clock.Now);
                            await _orderPauseRecordRepository.UpdateAsync(lastPauseRecord);
                        }
                    }

                    process.SetStatus(ProcessStatus.Processing);

                    // The order returns to Doing only if it is itself paused; otherwise its status
                    // is left as it is.
                    if (order.Status == OrderStatus.Pause)
                    {
                        order.SetStatus(OrderStatus.Doing);
                        await _orderRepository.UpdateAsync(order);
                    }

                    await _orderProcessRepository.UpdateAsync(process);

                    var record = new OrderProcessRecord(GuidGenerator.Create(), order.Id, CurrentUser.Id!.Value,
                        OrderProcessRecordType.Flow, process.Id, Clock.Now, null, null, null, null, CurrentTenant.Id);

                    record.SetProcessInfo(
                        $"【{CurrentUser.GetFullName()}】重新开始工单流程");

                    await _orderProcessRecordRepository.InsertAsync(record);
                }
            }
        }

        /// <summary>
        /// Creates a form instance for the form with the process id as its business id, under the
        /// business type "WorkOrderProcess".
        /// </summary>
        private async Task<FormInstanceDto> GetFormInstance(Guid formId, Guid orderProcessId)
        {
            return await this._formInstanceAppService.CreateAsync(new CreateFormInstanceDto()
            {
                FormId = formId,
                BusinessId = orderProcessId,
                BusinessType = "WorkOrderProcess"
            });
        }

        /// <summary>
        /// A missing process returns silently, and a caller who is not the current processor gets
        /// OrderProcessNotFound. The new form instance id is attached to the process with its name,
        /// need-audit and necessary flags.
        /// </summary>
        [Authorize("WorkOrder.Process.Processing")]
        public async Task BindFormAsync(CreateOrderProcessExtraFormDto input)
        {
            var process = await _orderProcessRepository.FindAsync(input.ProcessId);

            if (process == null)
            {
                return;
            }

            if (process.CurrentProcessor != CurrentUser.GetId())
            {
                throw new JalrizoUserFriendlyException(ErrorDescriber.OrderProcessNotFound);
            }

            var result = await this.GetFormInstance(input.FormId, input.ProcessId);

            process.AddExtraForm(result.Id, input.Name, input.NeedAudit, input.Necessary);

            await _orderProcessRepository.UpdateAsync(process);
        }

        /// <summary>
        /// Needs only the class-level authentication and does not check the processor. Audited and
        /// Submitted change only when given, but SetCompleted runs on every call.
        /// </summary>
        public async Task UpdateExtraFormAsync(UpdateOrderProcessExtraFormDto input)
        {
            var process = await _orderProcessRepository.FindAsync(input.ProcessId);

            if (process == null)
            {
                return;
            }

            // ExtraForms is loaded explicitly before the search, since FindAsync may return the
            // process without that collection.
            await _orderProcessRepository.EnsureCollectionLoadedAsync(process, x => x.ExtraForms);

            var extraForm = process.ExtraForms.FirstOrDefault(x => x.FormInstanceId == input.FormInstanceId);

            if (input.Audited.HasValue)
            {
                extraForm.Audited = input.Audited.Value;
            }

            if (input.Submitted.HasValue)
            {
                extraForm.Submitted = input.Submitted.Value;
            }

            extraForm.SetCompleted();

            await _orderProcessRepository.UpdateAsync(process);
        }
    }
}

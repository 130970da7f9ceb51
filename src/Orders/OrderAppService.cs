/*
 * Builds the detail view of work orders for this authorized order service. The constructor stores
 * the injected repositories, managers and caches, and several other services are fetched lazily
 * from the service provider on first use. MapOrderToGetDtoAsync turns one Order into a
 * WorkOrderDto with AutoMapper. It then fills the creator, tags, attachment tokens and the
 * DutyUsers, DutyWithUsers and CopyToUsers lists, using one batched user lookup for names and
 * organization unit display text for units. MapOrderListAsync maps a list in two sequential
 * passes, MapOrderLogAsync attaches an order's logs with their operators, and
 * GetAllOrganizationUnitsAsync serves the tenant's organization units from an in-memory entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.Basals.Workflows;
using Jalrinix.DynamicForm.FormDatas;
using Jalrinix.DynamicForm.FormInstances;
using Jalrinix.WorkOrder.AssetAndDevices;
using Jalrinix.WorkOrder.AssetAndDevices.Dtos.Devices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using Volo.Abp.Application;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Threading;
using Volo.Abp.Timing;
using Jalrinix.AbpExtensions;
using Jalrinix.WebChat.Chat;
using Jalrinix.KnowledgeManagement.Admin.FaultReviewing;
using Jalrinix.Todo.Items;
using Jalrinix.WorkOrder.Categories;
using Jalrinix.WorkOrder.ReturnVisits;
using Jalrinix.WorkOrder.AbpFlowable;
using Jalrinix.WorkOrder.Processing;
using Jalrinix.WorkOrder.Users;
using Jalrinix.WorkOrder.WorkOrderEscPush;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Jalrinix.AbpExtensions.Users.Mapping;
using DataPipeline.Application.Contracts.OrgaizationUnits;
using DataPipeline.Application.Contracts.Users;
using Jalrinix.WorkOrder.Statistics;
using DeviceDto = Jalrinix.WorkOrder.AssetAndDevices.Dtos.Devices.DeviceDto;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Volo.Abp.MultiTenancy;
using AutoMapper;
using Volo.Abp.Json;

namespace Jalrinix.WorkOrder.Orders
{
    /// <summary>
    /// 工单相关接口
    /// </summary>
    [Authorize]
    public partial class OrderAppService : WorkOrderAppService, IOrderAppService
    {
        /// <summary>
        /// Injected collaborators are kept in readonly fields that are assigned once in the
        /// constructor and never reassigned.
        /// </summary>
        private readonly ICategoryRepository _categoryRepository;
        private readonly IOrderManager _orderManager;
        private readonly IOrderProcessManager _orderProcessManager;
        private readonly IDistributedCache<WorkOrderDto> _distributedCache;
        private readonly IOrderRepository _orderRepository;
        private readonly IOrderProcessRepository _orderProcessRepository;
        private readonly IOrderProcessRecordRepository _orderProcessRecordRepository;
        private readonly IOrderTransformationRepository _orderTransformationRepository;
        private readonly IOrderLogRepository _orderLogRepository;
        private readonly IOrderLogManager _orderLogManager;
        private readonly IUserMapper _userMapper;
        private readonly IFormInstanceAppService _formInstanceAppService;
        private readonly IFormDataAppService _formDataAppService;
        private readonly IChatChannelAppService _chatChannelAppService;
        private readonly IReturnVisitRepository _returnVisitRepository;
        private readonly IHdOrganizationUnitLookupAppService _hdOrganizationUnitLookupAppService;
        private readonly IHdUserAppService _hdUserAppService;
        /// <summary>
        /// Resolved from LazyServiceProvider on first access instead of being injected. Its shown
        /// use is being passed to the organization unit lookup in GetAllOrganizationUnitsAsync.
        /// </summary>
        protected IDistributedCache<OrganizationUnitWithDetailsDtoCollectionCacheItem> OrganizationUnitCache => LazyServiceProvider.LazyGetRequiredService<IDistributedCache<OrganizationUnitWithDetailsDtoCollectionCacheItem>>();

        protected IAssetAndDeviceManager AssetAndDeviceManager => LazyServiceProvider.LazyGetRequiredService<IAssetAndDeviceManager>();
        /// <summary>
        /// Cache of Order entities, filled from the orderDistributedCache constructor argument
        /// rather than resolved lazily like the properties around it.
        /// </summary>
        protected IDistributedCache<Order> DistributedCache { get; set; }
        private readonly ITodoItemAppService _todoItemAppService;
        private readonly ITodoItemSourceAppService _todoItemSourceAppService;
        private readonly IOrderReadOnlyRepository _orderReadOnlyRepository;
        private readonly IFaultRecordManagementAppService _faultRecordManagementAppService;
        private readonly IOrderProcessAppService _orderProcessAppService;
        /// <summary>
        /// 获取创建工单页面token
        /// </summary>
        protected IDistributedCache<OrderCreateToken> CreateToken => LazyServiceProvider.LazyGetRequiredService<IDistributedCache<OrderCreateToken>>();

        /// <summary>
        /// In-process cache behind GetAllOrganizationUnitsAsync. Unlike the distributed caches, its
        /// entries live only in the current process.
        /// </summary>
        protected IMemoryCache MemoryCache => LazyServiceProvider.LazyGetRequiredService<IMemoryCache>();
        private readonly IWorkOrderEscPusher _workOrderEscPusher;
        private readonly IProcessInstanceAppService _processInstanceAppService;
        private readonly IWorkflowDefinitionManager _workflowDefinitionManager;
        private readonly IAbpFlowableHelper _abpFlowableHelper;
        private readonly IJsonSerializer _jsonSerializer;

        /// <summary>
        /// Every argument is stored unchanged without null checks; orderDistributedCache and
        /// orderCountCache go to the DistributedCache and OrderCountCache properties instead of
        /// private fields.
        /// </summary>
        public OrderAppService(IJsonSerializer jsonSerializer, IOrderReadOnlyRepository orderReadOnlyRepository,
            IOrderProcessManager orderProcessManager,
            IOrderProcessRepository orderProcessRepository,
            IDistributedCache<WorkOrderDto> distributedCache,
            IUserMapper userMapper,
            IOrderManager orderManager,
            IOrderRepository orderRepository,
            ICategoryRepository categoryRepository,
            IFormInstanceAppService formInstanceAppService,
            IFormDataAppService formDataAppService,
            IOrderProcessRecordRepository orderProcessRecordRepository,
            IChatChannelAppService chatChannelAppService,
            IOrderTransformationRepository orderTransformationRepository,
            IReturnVisitRepository returnVisitRepository,
            IHdOrganizationUnitLookupAppService hdOrganizationUnitLookupAppService,
            IHdUserAppService hdUserAppService,
            IOrderLogRepository orderLogRepository,
            ITodoItemAppService todoItemAppService,
            ITodoItemSourceAppService todoItemSourceAppService,
            IFaultRecordManagementAppService faultRecordManagementAppService,
            IOrderLogManager orderLogManager,
            IOrderProcessAppService orderProcessAppService,
            IDistributedCache<Order> orderDistributedCache,
            IWorkOrderEscPusher workOrderEscPusher,
            IProcessInstanceAppService processInstanceAppService,
            IWorkflowDefinitionManager workflowDefinitionManager,
            IAbpFlowableHelper abpFlowableHelper,
            IDistributedCache<OrderCountCacheItem> orderCountCache)
        {
            _jsonSerializer = jsonSerializer;
            _orderLogRepository = orderLogRepository;
            _orderProcessManager = orderProcessManager;
            _orderProcessRepository = orderProcessRepository;
            _distributedCache = distributedCache;
            _userMapper = userMapper;
            _orderManager = orderManager;
            _orderRepository = orderRepository;
            _categoryRepository = categoryRepository;
            _formInstanceAppService = formInstanceAppService;
            _orderProcessRecordRepository = orderProcessRecordRepository;
            _chatChannelAppService = chatChannelAppService;
            _orderTransformationRepository = orderTransformationRepository;
            _returnVisitRepository = returnVisitRepository;
            _hdOrganizationUnitLookupAppService = hdOrganizationUnitLookupAppService;
            _hdUserAppService = hdUserAppService;
            _orderReadOnlyRepository = orderReadOnlyRepository;
            _formDataAppService = formDataAppService;
            _todoItemAppService = todoItemAppService;
            _todoItemSourceAppService = todoItemSourceAppService;
            _faultRecordManagementAppService = faultRecordManagementAppService;
            _orderLogManager = orderLogManager;
            _orderProcessAppService = orderProcessAppService;
            DistributedCache = orderDistributedCache;
            _workOrderEscPusher = workOrderEscPusher;
            _processInstanceAppService = processInstanceAppService;
            _workflowDefinitionManager = workflowDefinitionManager;
            _abpFlowableHelper = abpFlowableHelper;
            OrderCountCache = orderCountCache;
        }

        /// <summary>
        /// Get-only, so the constructor is the only place it can be set.
        /// </summary>
        protected IDistributedCache<OrderCountCacheItem> OrderCountCache { get; }
        #region Mapping
        /// <summary>
        /// Produces the detail DTO for one order. User names come from a single MapByIdsAsync call
        /// over every referenced user id, while each entry carrying an organization unit id costs
        /// one GetOrganizationUnitDisplayAsync call, awaited one after another.
        /// </summary>
        private async Task<WorkOrderDto> MapOrderToGetDtoAsync(Order order)
        {
            // AutoMapper fills the fields first; the steps below overwrite or append to user, tag
            // and file properties, so the three user lists on the result must be non-null here
            // because items are added to them without a check.
            var result = ObjectMapper.Map<Order, WorkOrderDto>(order);

            // Orders without a creator keep whatever Creator value the mapper produced.
            if (order.CreatorId.HasValue)
            {
                result.Creator = await _userMapper.MapByIdAsync(order.CreatorId.Value);
            }

            if (order.Tags.Any())
            {
                // Tag links whose Tag navigation is null are dropped, so three links with one null
                // Tag yield two texts.
                result.Tags = order.Tags.Where(x => x.Tag != null).Select(x => x.Tag.Text).ToList();
            }

            // With no attachments, FileTokens is left as the mapper set it instead of being
            // replaced by an empty list.
            if (order.Attachments.Any())
            {
                result.FileTokens = order.Attachments.Select(x => x.FileToken).ToList();
            }


            // Ids from all three user collections are gathered so names load in one call; Distinct
            // means a user who is both a duty user and a copy-to user is looked up once.
            List<Guid> userIdList = new List<Guid>();
            userIdList.AddRange(order.DutyUsers.Select(x => x.UserId));
            userIdList.AddRange(order.DutyWithUsers.Select(x => x.UserId));
            userIdList.AddRange(order.CopyToUsers.Select(x => x.UserId));
            var userIds = userIdList.Distinct().ToArray();
            var users = await _userMapper.MapByIdsAsync(userIds);


            // Only DutyUsers entries not flagged as deleted are added, whereas the DutyWithUsers
            // and CopyToUsers loops below take every entry.
            foreach (var user in order.DutyUsers.Where(x => !x.IsDeleted))
            {
                // A user id absent from the lookup result leaves UserName null instead of failing
                // the mapping.
                var getUser = users.FirstOrDefault(x => x.Id == user.UserId);
                var dto = new UserDto()
                {
                    Id = user.UserId,
                    UserName = getUser?.GetFullName(),
                    OrganizationUnitId = user.OrganizationUnitId
                };
                if (user.OrganizationUnitId != null)
                {
                    dto.OrganizationUnitDisplay =
                        await GetOrganizationUnitDisplayAsync(user.OrganizationUnitId.Value);
                }

                result.DutyUsers.Add(dto);
            }

            // Each DutyWithUsers entry keeps the DutyUserId it is linked to and its CreationTime,
            // which UserDto has no fields for.
            foreach (var user in order.DutyWithUsers)
            {
                var getUser = users.FirstOrDefault(x => x.Id == user.UserId);
                var dto = new DutyWithUserDto()
                {
                    DutyUserId = user.DutyUserId,
                    UserId = user.UserId,
                    UserName = getUser?.GetFullName(),
                    OrganizationUnitId = user.OrganizationUnitId,
                    CreationTime = user.CreationTime,
                };
                if (user.OrganizationUnitId != null)
                {
                    dto.OrganizationUnitDisplay =
                        await GetOrganizationUnitDisplayAsync(user.OrganizationUnitId.Value);
                }

                result.DutyWithUsers.Add(dto);
            }

            foreach (var user in order.CopyToUsers)
            {
                var getUser = users.FirstOrDefault(x => x.Id == user.UserId);
                var dto = new UserDto()
                {
                    Id = user.UserId,
                    UserName = getUser?.GetFullName(),
                    OrganizationUnitId = user.OrganizationUnitId
                };
                if (user.OrganizationUnitId != null)
                {
                    dto.OrganizationUnitDisplay =
                        await GetOrganizationUnitDisplayAsync(user.OrganizationUnitId.Value);
                }

                result.CopyToUsers.Add(dto);
            }

            // The order's own responsible unit is resolved separately from the units attached to
            // individual users.
            if (order.DutyOrganizationUnitId != null)
            {
                result.DutyOrganizationUnitDisplay =
                    await GetOrganizationUnitDisplayAsync(order.DutyOrganizationUnitId.Value);
            }

            return result;
        }

        /// <summary>
        /// Maps each order through MapOrderToGetDtoAsync and then passes every DTO to
        /// MapOrderDtoAsync with empty process, transformation and record lists, so no per-order
        /// process data is supplied here. Orders are handled one at a time, and an empty input
        /// returns an empty list.
        /// </summary>
        private async Task<List<WorkOrderDto>> MapOrderListAsync(List<Order> orders)
        {
            List<WorkOrderDto> orderDtos = new List<WorkOrderDto>();
            foreach (var order in orders)
            {
                orderDtos.Add(await MapOrderToGetDtoAsync(order));
            }

            foreach (var item in orderDtos)
            {
                await MapOrderDtoAsync(item, new List<OrderProcess>(), new List<OrderTransformation>(), new List<OrderProcessRecord>());
            }

            return orderDtos;
        }

        /// <summary>
        /// Loads every log entry of the order, maps each to OrderLogDto, resolves its operator, and
        /// then replaces order.OrderLogs with the new list.
        /// </summary>
        private async Task MapOrderLogAsync(WorkOrderDto order)
        {
            var list = (await _orderLogRepository.GetListAllAsync(order.Id)).Select(x => ObjectMapper.Map<OrderLog, OrderLogDto>(x)).ToList();

            foreach (var log in list)
            {
                // The operator is resolved by running MapByIdAsync synchronously, one call per log
                // entry, so an operator appearing in several entries is looked up each time.
                log.OperatorUser = AsyncHelper.RunSync(() => _userMapper.MapByIdAsync(log.Operator));
            }

            order.OrderLogs = list;
        }
        #endregion
        /// <summary>
        /// Returns the current tenant's organization units with details. The cache key joins the
        /// method name with CurrentTenant.Id, so each tenant gets its own entry, and a null tenant
        /// id leaves just the method name as the key.
        /// </summary>
        protected virtual async Task<ListResultDto<HdOrganizationUnitWithDetailsDto>> GetAllOrganizationUnitsAsync()
        {
            // Cached in process memory per tenant for five minutes, so department changes are seen
            // once the entry expires.
            return await MemoryCache.GetOrCreateAsync(nameof(GetAllOrganizationUnitsAsync) + CurrentTenant.Id, async (e) =>
            {
                e.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5);
                // This factory runs only on a cache miss; the lookup service receives the
                // distributed OrganizationUnitCache, and its Items are copied into a new list
                // wrapped in a fresh ListResultDto.
                return new ListResultDto<HdOrganizationUnitWithDetailsDto>(
                    (await _hdOrganizationUnitLookupAppService.GetListAsync(OrganizationUnitCache)).Items.ToList());
            });
        }
    }
}

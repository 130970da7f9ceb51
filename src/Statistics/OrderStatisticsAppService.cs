/*
 * Counts orders in a date range for one device through a read-only repository, one status at a
 * time, and folds those counts into a list of five named entries for display. The six count calls
 * are awaited in turn, so they run one after another and never overlap.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrinix.WorkOrder.Orders;

namespace Jalrinix.WorkOrder.Statistics
{
    public class OrderStatisticsAppService: WorkOrderAppService, IOrderStatisticsAppService
    {
        private readonly IOrderReadOnlyRepository _orderReadOnlyRepository;

        public OrderStatisticsAppService(IOrderReadOnlyRepository orderReadOnlyRepository)
        {
            _orderReadOnlyRepository = orderReadOnlyRepository;
        }

        public async  Task<IList<OrderStatusStatisticsDto>> OrderStatusStatisticsAsync(OrderStatisticsRequestDto input)
        {
            // Every call uses the same Begin, End and DeviceId filters and changes only the
            // status, so the six counts can be summed below.
            var pendingCount=await _orderReadOnlyRepository.GetCountAsync(input.Begin, input.End, OrderStatus.Pending,input.DeviceId);
            var processingCount=await _orderReadOnlyRepository.GetCountAsync(input.Begin, input.End, OrderStatus.Processing,input.DeviceId);
            var processedCount=await _orderReadOnlyRepository.GetCountAsync(input.Begin, input.End, OrderStatus.Processed,input.DeviceId);
            var completedCount=await _orderReadOnlyRepository.GetCountAsync(input.Begin, input.End, OrderStatus.Completed,input.DeviceId);
            var doneCount=await _orderReadOnlyRepository.GetCountAsync(input.Begin, input.End, OrderStatus.Done,input.DeviceId);
            var payloadFormulationCount=await _orderReadOnlyRepository.GetCountAsync(input.Begin, input.End, OrderStatus.PayloadFormulation,input.DeviceId);

            List<OrderStatusStatisticsDto> list = new List<OrderStatusStatisticsDto>();
            // The first entry is the sum of all six counts. For example, 3 pending, 2 processing,
            // 1 processed and 4 across the last three statuses gives 10.
            list.Add(new OrderStatusStatisticsDto()
            {
                Name = "总计",
                Value = pendingCount + processingCount + processedCount + completedCount + doneCount + payloadFormulationCount
            });
            list.Add(new OrderStatusStatisticsDto()
            {
                Name = "待处理",
                Value = pendingCount
            });
            list.Add(new OrderStatusStatisticsDto()
            {
                Name = "处理中",
                Value = processingCount
            });
            list.Add(new OrderStatusStatisticsDto()
            {
                Name = "已处理",
                Value = processedCount
            });
            // Completed, Done and PayloadFormulation are merged into this one entry, so entries
            // two to five always add up to the first.
            list.Add(new OrderStatusStatisticsDto()
            {
                Name = "已完成",
                Value = completedCount + doneCount + payloadFormulationCount
            });
            return list;
        }
    }
}

/*
 * Adds one work-order business group, holding a single list entry, to the context passed to
 * CreateAsync.
 */
using System.Threading.Tasks;
using Jalrinix.PositionManagement.Positions;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.WorkOrder.Positions
{
    public class WorkOrderPositionBusinessesProvider : IPositionBusinessProvider, ITransientDependency
    {
        public async Task CreateAsync(PositionBusinessContext context)
        {
            var group = new PositionBusinessGroup(WorkOrderPositionBusinesses.Group);

            // The list key is paired with two identical display labels meaning work order list.
            group.Data.Add(new PositionBusinessData(
                WorkOrderPositionBusinesses.GetList,
                "工单列表",
                "工单列表"
            ));

            context.Groups.Add(group);

            // Nothing here runs asynchronously, so an already completed task is awaited.
            await Task.CompletedTask;
        }
    }
}

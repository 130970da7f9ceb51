/*
 * Registers the work-order workflow definitions under a single group keyed "work-order". Only the
 * first definition is added directly to the group; each later one is defined on the object
 * returned by the previous Define call, giving a chain of fault analysis, pause, complete and
 * outsource. Fault analysis and complete-order are registered disabled, while pause and outsource
 * are enabled.
 */
using Jalrinix.Basals.Workflows;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.WorkOrder.Workflows
{
    /// <summary>
    /// 流程定义提供者
    /// </summary>
    public class WorkflowDefinitionProvider : IWorkflowDefinitionProvider, ITransientDependency
    {
        public void Define(WorkflowDefinitionContext context)
        {
            var workOrderWorkflowDefinitionGroup = context.GetOrAdd("work-order", "工单");
            {
                var faultAnalysisWorkflowDefinition = workOrderWorkflowDefinitionGroup.Define(new WorkflowDefinition
                {
                    BusinessKey = "work-order.fault.analysis",
                    BusinessName = "故障分析",
                    IsEnabled = false
                });
                // The pause definition hangs off the fault-analysis result, not the group, so
                // moving or removing an earlier definition changes where the later ones attach.
                var orderPauseWorkflowDefinition = faultAnalysisWorkflowDefinition.Define(new WorkflowDefinition
                {
                    BusinessKey = "work-order.pause.order",
                    BusinessName = "暂停工单",
                    IsEnabled = true
                });
                var orderCompleteWorkflowDefinition = orderPauseWorkflowDefinition.Define(new WorkflowDefinition
                {
                    BusinessKey = "work-order.complete.order.process",
                    BusinessName = "完成工单",
                    IsEnabled = false
                });
                // The return value is discarded because nothing is defined beneath outsource.
                orderCompleteWorkflowDefinition.Define(new WorkflowDefinition
                {
                    BusinessKey = "work-order.outsource",
                    BusinessName = "工单委外",
                    IsEnabled = true
                });
            }
        }
    }
}

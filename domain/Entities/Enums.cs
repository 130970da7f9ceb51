namespace Jalrinix.WorkOrder
{
    public static class WorkOrderConsts { public const string DbTablePrefix = "WorkOrder"; }
}
namespace Jalrinix.WorkOrder.Localization
{
    /// <summary>Localization resource marker of the work-order module.</summary>
    public class WorkOrderResource { }
}
namespace Jalrinix.WorkOrder.Orders
{
    /// <summary>Order states. Pending/Processing/Processed are the statistics' names for Created/Doing/Audit.</summary>
    public enum OrderStatus
    {
        Wait = 0, Start = 1, Created = 2, Doing = 3, Audit = 4, Completed = 5, Pause = 6, Close = 7, closed = 8,
        Done = 9, PayloadFormulation = 10,
        Pending = Created, Processing = Doing, Processed = Audit
    }
    public enum OrderLogTypes
    {
        Create = 0, Update = 1, Dispatch = 2, Reassign = 3, Close = 4,
        StratFaultAnalysisWorkflow = 10, StartWorkOrderCompleteAuditWorkflow = 11, StartFaultAnalysisFlowable = 12, FlowStarted = 13
    }
}
namespace Jalrinix.WorkOrder.Processing
{
    /// <summary>State of one duty user's process. Closed (order deleted) is the same state as Close.</summary>
    public enum ProcessStatus { Default = 0, Processing = 1, Completed = 2, Close = 3, Closed = Close, Pause = 4 }
    public enum OrderProcessRecordType { Work = 0, Sign = 1, Read = 2, Flow = 3, Process = 4 }
    public static class ProcessOrderConsts
    {
        public enum ProcessType { Transform = 0, Complete = 1, Close = 2 }
    }
}

/*
 * Holds work-order business keys, each built by prefixing the group name.
 */
namespace Jalrinix.WorkOrder.Positions
{
    public class WorkOrderPositionBusinesses
    {
        public const string Group = "WorkOrder";

        public const string GetList = Group + ".GetList";
    }
}

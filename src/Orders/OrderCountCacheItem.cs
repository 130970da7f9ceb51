/*
 * Wraps one long count in a settable property with a parameterless constructor.
 */
namespace Jalrinix.WorkOrder.Orders;

public class OrderCountCacheItem
{
    public long Value { get; set; }

    public OrderCountCacheItem()
    {

    }
}

/*
 * Holds one settable string Token and carries no other data or behavior.
 */
namespace Jalrinix.WorkOrder.Orders;

public class OrderCreateToken
{
    public string Token { get; set; }
}

/*
 * Declares the order-specific requirements that OrderAuthorizationHandler matches by Name. Each
 * Name comes from nameof, so renaming a field changes the string the handler compares.
 */
using Microsoft.AspNetCore.Authorization.Infrastructure;

namespace Jalrinix.WorkOrder.Orders;

public static class OrderOperations
{
    public static OperationAuthorizationRequirement Reassign = new OperationAuthorizationRequirement
    {
        Name = nameof(Reassign),
    };

    public static OperationAuthorizationRequirement Close = new OperationAuthorizationRequirement
    {
        Name = nameof(Close),
    };

    public static OperationAuthorizationRequirement ReturnVisit = new OperationAuthorizationRequirement
    {
        Name = nameof(ReturnVisit),
    };

    public static OperationAuthorizationRequirement BindForm = new OperationAuthorizationRequirement
    {
        Name = nameof(BindForm),
    };
}

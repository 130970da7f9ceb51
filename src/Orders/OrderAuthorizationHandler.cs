/*
 * Authorizes operations on an Order for ASP.NET Core resource-based checks. The requirement's Name
 * is compared against the known operation names, and each name has its own permission helper.
 * Orders that have not started are rejected before any name is checked. When a helper returns
 * false, the remaining comparisons miss and the method ends in Fail. Three helpers pair an
 * IPermissionChecker permission with a check that the current user created the order.
 */
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Volo.Abp.Authorization.Permissions;

namespace Jalrinix.WorkOrder.Orders;

public class OrderAuthorizationHandler : AuthorizationHandler<OperationAuthorizationRequirement, Order>
{
    private readonly IPermissionChecker _permissionChecker;

    public OrderAuthorizationHandler(IPermissionChecker permissionChecker)
    {
        _permissionChecker = permissionChecker;
    }

    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context,
        OperationAuthorizationRequirement requirement,
        Order resource)
    {
        // Failing here blocks every operation on an unstarted order, whatever permissions or
        // ownership the user has.
        if (resource.Started == false)
        {
            context.Fail();
            return;
        }

        // Names are matched as exact strings, and the first branch whose helper returns true
        // succeeds and returns.
        if (
            requirement.Name == OrderOperations.Reassign.Name
            && await HasReassignPermissions(context, resource)
        )
        {
            context.Succeed(requirement);
            return;
        }

        if (
            requirement.Name == OrderOperations.Close.Name
            && await HasCloseOrderPermissions(context, resource)
        )
        {
            context.Succeed(requirement);
            return;
        }

        if (
            requirement.Name == CommonOperations.Delete.Name
            && await HasDeletePermission(context, resource)
        )
        {
            context.Succeed(requirement);
            return;
        }

        if (
            requirement.Name == OrderOperations.ReturnVisit.Name
            && await HasReturnVisitPermissions(context, resource)
        )
        {
            context.Succeed(requirement);
            return;
        }

        if (
            requirement.Name == OrderOperations.BindForm.Name
            && await HasBindFormPermissions(context, resource)
        )
        {
            context.Succeed(requirement);
            return;
        }

        if (
            requirement.Name == CommonOperations.Update.Name
            && await HasBindFormPermissions(context, resource)
        )
        {
            context.Succeed(requirement);
            return;
        }

        // This is reached for an unknown operation name or a denied one, and Fail makes the
        // overall authorization fail.
        context.Fail();
    }

    /// <summary>
    /// Binding a form needs both the update permission and being the order's creator; an order with
    /// no creator can never be bound. Updating the order takes the same rule.
    /// </summary>
    private async Task<bool> HasBindFormPermissions(AuthorizationHandlerContext context, Order resource)
    {
        if (
            await _permissionChecker.IsGrantedAsync(context.User, "WorkOrder.Order.Update")
            && resource.CreatorId != null
            && resource.CreatorId == context.User.FindUserId()
        )
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// This needs the visit permission and that the user created the order; a null CreatorId never
    /// matches.
    /// </summary>
    private async Task<bool> HasReturnVisitPermissions(AuthorizationHandlerContext context, Order resource)
    {
        if (
            await _permissionChecker.IsGrantedAsync(context.User, "WorkOrder.Order.Visit")
            && resource.CreatorId != null
            && resource.CreatorId == context.User.FindUserId()
        )
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Either condition is enough here: the creator may delete without the permission, and any
    /// holder of the permission may delete other users' orders.
    /// </summary>
    private async Task<bool> HasDeletePermission(AuthorizationHandlerContext context, Order resource)
    {
        if (resource.CreatorId != null && resource.CreatorId == context.User.FindUserId())
        {
            return true;
        }

        if (await _permissionChecker.IsGrantedAsync(context.User, "WorkOrder.Order.Delete"))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// This has the same shape as the return-visit check, but uses the reassign permission.
    /// </summary>
    private async Task<bool> HasReassignPermissions(AuthorizationHandlerContext context, Order resource)
    {
        if (
            await _permissionChecker.IsGrantedAsync(context.User, "WorkOrder.Order.Reassign")
            && resource.CreatorId != null
            && resource.CreatorId == context.User.FindUserId()
        )
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only the complete permission is checked, so there is no creator condition for closing.
    /// </summary>
    private async Task<bool> HasCloseOrderPermissions(AuthorizationHandlerContext context, Order resource)
    {
        if (
            await _permissionChecker.IsGrantedAsync(context.User, "WorkOrder.Order.Complete")
        )
        {
            return true;
        }

        return false;
    }
}

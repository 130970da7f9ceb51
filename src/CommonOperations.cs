/*
 * Defines shared Update and Delete operation requirements, each named after its field, for
 * resource-based authorization checks.
 */
using Microsoft.AspNetCore.Authorization.Infrastructure;

namespace Jalrinix.WorkOrder
{
    public static class CommonOperations
    {
        public static OperationAuthorizationRequirement Update = new OperationAuthorizationRequirement { Name = nameof(Update) };
        public static OperationAuthorizationRequirement Delete = new OperationAuthorizationRequirement { Name = nameof(Delete) };
    }
}

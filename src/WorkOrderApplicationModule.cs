/*
 * Declares the application layer as an ABP module. It names the modules that must be loaded before
 * it, wires AutoMapper for the domain and application modules, and adds an authorization policy
 * for deleting orders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Jalrinix.DynamicForm;
using Jalrinix.WorkOrder.Orders;
using Jalrinix.AbpExtensions.Users.Application;
using Volo.Abp.Application;
using Volo.Abp.AutoMapper;
using Volo.Abp.BackgroundJobs;
using Volo.Abp.Modularity;
using Jalrinix.AbpFlowable;
using Jalrinix.Basals.Workflows;
using Jalrinix.PositionManagement.DataControl;
using Jalrizo.Shared.Identity;

namespace Jalrinix.WorkOrder;

[DependsOn(
    typeof(AbpBackgroundJobsAbstractionsModule),
    typeof(WorkOrderDomainModule),
    typeof(WorkOrderApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(HdAbpExtensionsUsersApplicationModule),
    typeof(DynamicFormApplicationModule),
    typeof(WorkOrderAbpFlowableModule),
    typeof(AbpFlowableApplicationModule),
    typeof(BasalsWorkflowsModule),
    typeof(JalrizoSharedIdentityModule),
    typeof(PositionManagementDataControlAbstractionsModule)
    )]
public class WorkOrderApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<WorkOrderDomainModule>();
        context.Services.AddAutoMapperObjectMapper<WorkOrderApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            // With validate set to true, AutoMapper checks these profiles' configuration, so a
            // destination member left unmapped fails at startup instead of when the mapping first
            // runs.
            options.AddMaps<WorkOrderApplicationModule>(validate: true);
        });

        Configure<AuthorizationOptions>(options =>
        {
            // Any endpoint that names OrderDeletePolicy must satisfy the CommonOperations.Delete
            // requirement, which OrderAuthorizationHandler then decides.
            options.AddPolicy("OrderDeletePolicy", policy =>
            {
                policy.Requirements.Add(CommonOperations.Delete);
            });
        });
        // As a singleton, one handler instance serves every request, so it must not keep
        // per-request state in fields.
        context.Services.AddSingleton<IAuthorizationHandler, OrderAuthorizationHandler>();
    }
}

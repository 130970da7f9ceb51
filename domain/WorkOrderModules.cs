/*
 * ABP module classes that set the dependency order of the work-order layers. The domain depends on
 * DDD and dynamic forms, the application contracts and the workflow integration depend on the
 * domain, and the EF Core module registers the work-order DbContext.
 */
using Jalrinix.AbpFlowable;
using Jalrinix.Basals.Workflows;
using Jalrinix.DynamicForm;
using Jalrinix.WorkOrder.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application;
using Volo.Abp.Domain;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Jalrinix.WorkOrder
{
    [DependsOn(typeof(AbpDddDomainModule), typeof(DynamicFormApplicationModule))]
    public class WorkOrderDomainModule : AbpModule { }

    [DependsOn(typeof(AbpDddApplicationModule), typeof(WorkOrderDomainModule))]
    public class WorkOrderApplicationContractsModule : AbpModule { }

    [DependsOn(typeof(WorkOrderDomainModule), typeof(AbpFlowableApplicationModule), typeof(BasalsWorkflowsModule))]
    public class WorkOrderAbpFlowableModule : AbpModule { }
}

namespace Jalrinix.WorkOrder.EntityFrameworkCore
{
    [DependsOn(typeof(WorkOrderDomainModule), typeof(AbpEntityFrameworkCoreModule))]
    public class WorkOrderEntityFrameworkCoreModule : AbpModule
    {
        /// <summary>
        /// Registers WorkOrderDbContext for dependency injection through ABP.
        /// </summary>
        public override void ConfigureServices(ServiceConfigurationContext context) =>
            context.Services.AddAbpDbContext<WorkOrderDbContext>();
    }
}

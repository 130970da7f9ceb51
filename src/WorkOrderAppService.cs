/*
 * Abstract base for the module's application services: it points ABP localization at
 * WorkOrderResource and object mapping at this module's AutoMapper context, and exposes two
 * property-injected helpers.
 */
using Volo.Abp.Application.Services;

namespace Jalrinix.WorkOrder;

/* Inherit your application services from this class.
 */
public abstract class WorkOrderAppService : ApplicationService
{
    public OrderHelper OrderHelper { get; set; }
    public WorkOrderBusinessErrorDescriber ErrorDescriber { get; set; }
    protected WorkOrderAppService()
    {
        LocalizationResource = typeof(Localization.WorkOrderResource);
        ObjectMapperContext = typeof(WorkOrderApplicationModule);
    }
}

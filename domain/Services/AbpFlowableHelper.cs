/*
 * Starts the work-order workflows of the AbpFlowable process-instance service for fault analysis,
 * order-completion audit and pause audit. Each start builds a variable map with the order's id,
 * code, title and remark plus call-specific entries, passes a business key (the order id, or the
 * process id for a pause) and returns the new instance id. Any exception from the service is
 * logged as a warning and turned into a null id, so callers must handle a workflow that was not
 * started.
 */
using Jalrinix.AbpFlowable.ProcessInstances;
using Jalrinix.WorkOrder.Orders;
using Jalrinix.WorkOrder.Processing;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.WorkOrder.AbpFlowable;

/// <summary>The definition key and instance id of a started fault-analysis workflow.</summary>
public class FaultAnalysisFlowInstanceResult
{
    public string ProcessDefinitionKey { get; set; }
    public string ProcessInstanceId { get; set; }
}

/// <summary>Starts the work-order workflows; a failed start is logged and gives no instance id.</summary>
public interface IAbpFlowableHelper
{
    Task<FaultAnalysisFlowInstanceResult> TryStartWorkOrderFaultAnalysisFlowInstanceAsync(Order order, Guid deviceId,
        string deviceCode, string deviceName, Guid? assetId, string position);
    Task<string> TryStartCompleteOrderAuditWorkflowAsync(Order order, string remark = null);
    Task<string> TryStartPauseOrderAuditWorkflowAsync(Order order, OrderProcess process, string remark);
}

public class AbpFlowableHelper : IAbpFlowableHelper, ITransientDependency
{
    /// <summary>
    /// Definition keys passed to StartAsync; the fault-analysis key is also returned in its result.
    /// </summary>
    public const string FaultAnalysisKey = "work-order.fault.analysis";
    public const string CompleteOrderKey = "work-order.complete.order.process";
    public const string PauseOrderKey = "work-order.pause.order";

    private readonly IProcessInstanceAppService _processInstanceAppService;
    private readonly ILogger<AbpFlowableHelper> _logger;

    public AbpFlowableHelper(IProcessInstanceAppService processInstanceAppService, ILogger<AbpFlowableHelper> logger)
    {
        _processInstanceAppService = processInstanceAppService;
        _logger = logger;
    }

    /// <summary>Business key: the order id (the callback parses it back).</summary>
    public async Task<FaultAnalysisFlowInstanceResult> TryStartWorkOrderFaultAnalysisFlowInstanceAsync(Order order, Guid deviceId,
        string deviceCode, string deviceName, Guid? assetId, string position) => new()
    {
        ProcessDefinitionKey = FaultAnalysisKey,
        ProcessInstanceId = await TryStartAsync(FaultAnalysisKey, order.Id, Variables(order, null,
            ("deviceId", deviceId), ("deviceCode", deviceCode), ("deviceName", deviceName), ("assetId", assetId), ("position", position)))
    };

    /// <summary>
    /// The business key is the order id, and a null remark is stored as a null variable.
    /// </summary>
    public Task<string> TryStartCompleteOrderAuditWorkflowAsync(Order order, string remark = null) =>
        TryStartAsync(CompleteOrderKey, order.Id, Variables(order, remark));

    /// <summary>Business key: the process id; the variables carry what PauseOrderAsync needs.</summary>
    public Task<string> TryStartPauseOrderAuditWorkflowAsync(Order order, OrderProcess process, string remark) =>
        TryStartAsync(PauseOrderKey, process.Id, Variables(order, remark, ("orderProcessId", process.Id), ("userId", process.CurrentProcessor)));

    /// <summary>
    /// Extra pairs are written after the base keys and replace any with the same name, so passing
    /// ("title", x) would override the order's title.
    /// </summary>
    private static Dictionary<string, object> Variables(Order order, string remark, params (string, object)[] more)
    {
        var variables = new Dictionary<string, object>
        {
            ["orderId"] = order.Id, ["orderCode"] = order.Code, ["title"] = order.Title, ["remark"] = remark
        };
        foreach (var (name, value) in more) variables[name] = value;
        return variables;
    }

    private async Task<string> TryStartAsync(string key, Guid businessId, Dictionary<string, object> variables)
    {
        try
        {
            // The business key is the Guid's default string form.
            return await _processInstanceAppService.StartAsync(key, businessId.ToString(), variables);
        }
        catch (Exception e)
        {
            // Catching every exception keeps a workflow failure from failing the calling
            // operation; the null return is the only sign of it.
            _logger.LogWarning(e, "Workflow {Key} for {BusinessId} not started", key, businessId);
            return null;
        }
    }
}

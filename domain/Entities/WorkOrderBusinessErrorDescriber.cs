/*
 * Supplies the module's business errors: each property builds a new JalrizoErrorCode whose code is
 * the property name prefixed with "WorkOrder:" and whose message is fixed text. ABP registers the
 * class as transient through ITransientDependency, so domain code can inject it and read the error
 * it needs to raise.
 */
using Jalrinix.AbpExtensions.ErrorCodes;
using Volo.Abp.DependencyInjection;

namespace Jalrinix.WorkOrder;

/// <summary>The business errors of the work-order module, one per property.</summary>
public class WorkOrderBusinessErrorDescriber : ITransientDependency
{
    /// <summary>
    /// For example OrderNotFound yields the code "WorkOrder:OrderNotFound"; since the codes come
    /// from nameof, renaming a property also changes the code that callers see.
    /// </summary>
    private static JalrizoErrorCode E(string name, string message) => new("WorkOrder:" + name, message);
    public JalrizoErrorCode OrderNotFound => E(nameof(OrderNotFound), "工单不存在");
    public JalrizoErrorCode CategoryNotFound => E(nameof(CategoryNotFound), "工单类目不存在");
    public JalrizoErrorCode YouAreNotProcessor => E(nameof(YouAreNotProcessor), "您不是当前处理人，无法进行此操作");
    public JalrizoErrorCode OrderCannotProcess => E(nameof(OrderCannotProcess), "工单当前状态不允许处理");
    public JalrizoErrorCode OrderProcessNotFound => E(nameof(OrderProcessNotFound), "工单处理流程不存在");
    public JalrizoErrorCode OrderProcessIsProcessing => E(nameof(OrderProcessIsProcessing), "工单处理流程已在处理中");
    public JalrizoErrorCode TogetherCannotContainYourself => E(nameof(TogetherCannotContainYourself), "协同人员不能包含自己");
    public JalrizoErrorCode ParamsError => E(nameof(ParamsError), "参数错误");
    public JalrizoErrorCode CannotAppointProcessor => E(nameof(CannotAppointProcessor), "该人员已是本工单其他流程的处理人，不能指派");
    public JalrizoErrorCode OrderProcessHasProcessed => E(nameof(OrderProcessHasProcessed), "工单处理流程已处理完毕");
}

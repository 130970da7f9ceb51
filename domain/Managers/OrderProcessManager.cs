/*
 * Drives the per-user processes of an order: finds a user's process, records processing steps,
 * hands a process to another processor, and marks processes completed or closed. GetProcessAsync
 * puts a process that is neither completed nor closed ahead of finished ones, because false sorts
 * before true. Every hand-over goes through HandOverAsync, which inserts an OrderTransformation
 * from the current to the next processor before switching the processor on the process, so the
 * history keeps the previous holder. Status and processor changes are saved with the process
 * repository's UpdateAsync, while step records are separate rows that leave the process unchanged.
 */
using Volo.Abp.Domain.Services;

namespace Jalrinix.WorkOrder.Processing;

public interface IOrderProcessManager
{
    Task<OrderProcess> GetProcessAsync(Guid orderId, Guid userId);
    /// <summary>
    /// A null dutyWithUsers means no helpers are recorded.
    /// </summary>
    Task<OrderProcessRecord> ProcessOrderAsync(Guid orderId, Guid processId, Guid userId, Guid? organizationUnitId,
        OrderProcessRecordType type, string text, string processInfo, string fileToken, DateTime? startTime,
        DateTime? finishTime, Guid? nextProcessor = null, Guid? nextProcessorOrganizationUnitId = null,
        IEnumerable<Guid> dutyWithUsers = null);
    Task TransformAsync(OrderProcess process, Guid nextProcessor, Guid? nextProcessorOrganizationUnitId, DateTime? startTime, DateTime? finishTime);
    Task CompleteOrderProcessAsync(OrderProcess process, DateTime? startTime, DateTime? finishTime);
    Task CloseOrderProcessAsync(OrderProcess process);
    Task UpdateCurrentProcessorAsync(OrderProcess process, Guid nextProcessor, Guid? nextProcessorOrganizationUnitId);
}

/// <summary>Moves an order's processes between processors and states and records each step.</summary>
public class OrderProcessManager : DomainService, IOrderProcessManager
{
    private readonly IOrderProcessRepository _orderProcessRepository;
    private readonly IOrderProcessRecordRepository _orderProcessRecordRepository;
    private readonly IOrderTransformationRepository _orderTransformationRepository;

    public OrderProcessManager(IOrderProcessRepository orderProcessRepository,
        IOrderProcessRecordRepository orderProcessRecordRepository, IOrderTransformationRepository orderTransformationRepository)
    {
        _orderProcessRepository = orderProcessRepository;
        _orderProcessRecordRepository = orderProcessRecordRepository;
        _orderTransformationRepository = orderTransformationRepository;
    }

    /// <summary>The user's process of the order (an open one first), or null.</summary>
    public async Task<OrderProcess> GetProcessAsync(Guid orderId, Guid userId) =>
        (await _orderProcessRepository.GetListAsync(orderId)).Where(x => x.CurrentProcessor == userId)
        .OrderBy(x => x.ProcessStatus is ProcessStatus.Completed or ProcessStatus.Close).FirstOrDefault();

    /// <summary>Inserts and returns a record of the step.</summary>
    public async Task<OrderProcessRecord> ProcessOrderAsync(Guid orderId, Guid processId, Guid userId, Guid? organizationUnitId,
        OrderProcessRecordType type, string text, string processInfo, string fileToken, DateTime? startTime,
        DateTime? finishTime, Guid? nextProcessor = null, Guid? nextProcessorOrganizationUnitId = null,
        IEnumerable<Guid> dutyWithUsers = null)
    {
        // The record ties the step to the order and process, keeps the optional next processor and
        // the current tenant, and leaves the process itself unchanged.
        var record = new OrderProcessRecord(GuidGenerator.Create(), orderId, userId, type, processId, startTime, finishTime,
            organizationUnitId, nextProcessor, nextProcessorOrganizationUnitId, CurrentTenant.Id);
        record.SetText(text);
        record.SetProcessInfo(processInfo);
        record.SetFileToken(fileToken);
        // Each helper id is added in the given order.
        foreach (var user in dutyWithUsers ?? []) record.AddDutyWithUser(user);
        return await _orderProcessRecordRepository.InsertAsync(record);
    }

    /// <summary>Hands the process to the next processor, who starts it afresh.</summary>
    public async Task TransformAsync(OrderProcess process, Guid nextProcessor, Guid? nextProcessorOrganizationUnitId,
        DateTime? startTime, DateTime? finishTime)
    {
        // The hand-over keeps the given start and finish times, and the process then restarts in
        // Default status under the new processor.
        await HandOverAsync(process, nextProcessor, nextProcessorOrganizationUnitId, startTime, finishTime);
        process.SetStatus(ProcessStatus.Default);
        await _orderProcessRepository.UpdateAsync(process);
    }

    public async Task CompleteOrderProcessAsync(OrderProcess process, DateTime? startTime, DateTime? finishTime)
    {
        process.SetStatus(ProcessStatus.Completed);
        // An existing start is kept: with StartTime null and startTime given, start becomes
        // startTime, but when StartTime is already set the argument is ignored.
        process.SetStartTime(process.StartTime ?? startTime);
        // With no finish time given, the end time is the moment of completion.
        process.SetEndTime(finishTime ?? Clock.Now);
        await _orderProcessRepository.UpdateAsync(process);
    }

    public async Task CloseOrderProcessAsync(OrderProcess process)
    {
        // Closing stamps the end time with now and, unlike completion, leaves the start time as it
        // is.
        process.SetStatus(ProcessStatus.Close);
        process.SetEndTime(Clock.Now);
        await _orderProcessRepository.UpdateAsync(process);
    }

    /// <summary>Gives the process to another processor (state kept) with a hand-over so they can start.</summary>
    public async Task UpdateCurrentProcessorAsync(OrderProcess process, Guid nextProcessor, Guid? nextProcessorOrganizationUnitId)
    {
        // The hand-over starts now with no finish time, and the process status is kept, unlike
        // TransformAsync.
        await HandOverAsync(process, nextProcessor, nextProcessorOrganizationUnitId, Clock.Now, null);
        await _orderProcessRepository.UpdateAsync(process);
    }

    /// <summary>
    /// Inserts the transformation and changes the process in memory only, so both callers save the
    /// process afterwards.
    /// </summary>
    private async Task HandOverAsync(OrderProcess process, Guid nextProcessor, Guid? organizationUnitId, DateTime? startTime, DateTime? finishTime)
    {
        // CurrentProcessor is read here before SetCurrentProcessor, so the record's from-user is
        // the previous holder; reversing the two steps would record the next processor at both
        // ends.
        await _orderTransformationRepository.InsertAsync(new OrderTransformation(GuidGenerator.Create(), process.OrderId,
            process.Id, process.CurrentProcessor, nextProcessor, organizationUnitId, startTime, finishTime, CurrentTenant.Id));
        process.SetCurrentProcessor(nextProcessor, organizationUnitId);
    }
}

/*
 * Domain operations that build up a work order. Creation assigns a daily sequential code and a
 * chat channel, and dispatch gives each new duty user a process and a hand-over record. Further
 * methods attach helpers, copy-to users, tags, attachments and spare parts. Creation, update and
 * dispatch also write an order log entry through IOrderLogManager, and methods that add people
 * join them to the order's chat channel when it has one. Only CreateAsync and UpdateAsync persist
 * the order itself; the other methods change the passed entity, plus process, transformation or
 * tag rows, and leave saving the order to the caller.
 */
using Jalrinix.DynamicForm.Tags;
using Jalrinix.WebChat.Chat;
using Jalrinix.WebChat.Users;
using Jalrinix.WorkOrder.Processing;
using Jalrinix.WorkOrder.Users;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Jalrinix.WorkOrder.Orders;

public interface IOrderManager
{
    Task<Order> CreateAsync(Order order);
    Task UpdateAsync(Order order);
    Task AddDutyUsers(Order order, List<WithUserId> dutyUsers);
    Task AddDutyWithUsers(Order order, Guid dutyUserId, List<WithUserId> users);
    Task CopyToUsers(Order order, List<WithUserId> users);
    Task SetTagsAsync(Order order, IEnumerable<string> tags);
    Task AddAttachments(Order order, IEnumerable<string> fileTokens);
    Task AddSpareParts(Order order, List<OrderSparePart> spareParts);
}

/// <summary>Creates orders and assigns their people, tags and attachments.</summary>
public class OrderManager : DomainService, IOrderManager
{
    private readonly IOrderRepository _orderRepository;
    private readonly IOrderReadOnlyRepository _orderReadOnlyRepository;
    private readonly IOrderProcessRepository _orderProcessRepository;
    private readonly IOrderTransformationRepository _orderTransformationRepository;
    private readonly IRepository<Tag, Guid> _tagRepository;
    private readonly IChatChannelAppService _chatChannelAppService;
    private readonly IOrderLogManager _orderLogManager;

    public OrderManager(IOrderRepository orderRepository, IOrderReadOnlyRepository orderReadOnlyRepository,
        IOrderProcessRepository orderProcessRepository, IOrderTransformationRepository orderTransformationRepository,
        IRepository<Tag, Guid> tagRepository, IChatChannelAppService chatChannelAppService, IOrderLogManager orderLogManager)
    {
        _orderRepository = orderRepository;
        _orderReadOnlyRepository = orderReadOnlyRepository;
        _orderProcessRepository = orderProcessRepository;
        _orderTransformationRepository = orderTransformationRepository;
        _tagRepository = tagRepository;
        _chatChannelAppService = chatChannelAppService;
        _orderLogManager = orderLogManager;
    }

    /// <summary>Gives the order a unique code ("WO" + date + sequence) and a chat channel, inserts it and logs it.</summary>
    public async Task<Order> CreateAsync(Order order)
    {
        var prefix = "WO" + Clock.Now.ToString("yyyyMMdd");
        // Seeds the sequence with the count of orders the read-only repository reports between
        // midnight and now; the loop below still checks each candidate code for a clash.
        var n = await _orderReadOnlyRepository.GetCountAsync(Clock.Now.Date, Clock.Now);
        string code;
        // Increments before formatting to at least four digits: with a count of 7 the first
        // candidate ends in 0008, then 0009 if that code exists, and so on until FindByCodeAsync
        // without details finds no order; past 9999 the number simply grows to five digits.
        do code = prefix + (++n).ToString("D4");
        while (await _orderRepository.FindByCodeAsync(code, false) != null);
        order.SetCode(code);
        // The channel is created and named from the code and title before insertion, so the order
        // is stored already linked to it.
        order.SetChatChannelId(await _chatChannelAppService.CreateAsync($"{code} {order.Title}"));
        // The creator is joined only when a user is signed in.
        if (CurrentUser.Id != null) await JoinAsync(order, new[] { CurrentUser.Id.Value });
        await _orderRepository.InsertAsync(order);
        await _orderLogManager.LogAsync(order.Id, CurrentUser.Id ?? Guid.Empty, OrderLogTypes.Create, $"创建了工单{code}");
        return order;
    }

    public async Task UpdateAsync(Order order)
    {
        await _orderRepository.UpdateAsync(order);
        await _orderLogManager.LogAsync(order.Id, CurrentUser.Id ?? Guid.Empty, OrderLogTypes.Update, "修改了工单");
    }

    /// <summary>Adds the duty users, each with a process and a hand-over to them; a waiting order becomes Created.</summary>
    public async Task AddDutyUsers(Order order, List<WithUserId> dutyUsers)
    {
        // Current processors of the order's existing processes; a duty user already in this list
        // gets no new process, and adding each new user to it also skips repeats within dutyUsers.
        var processors = (await _orderProcessRepository.GetListAsync(order.Id)).Select(x => x.CurrentProcessor).ToList();
        foreach (var user in dutyUsers)
        {
            // Called for every entry, before the duplicate check, so skipped users still reach the
            // order's duty list.
            order.AddDutyUser(user.UserId, user.OrganizationUnitId, user.UserName);
            if (processors.Contains(user.UserId)) continue;
            processors.Add(user.UserId);
            var process = await _orderProcessRepository.InsertAsync(new OrderProcess(GuidGenerator.Create(), order.Id,
                user.UserId, user.OrganizationUnitId, CurrentTenant.Id));
            // The hand-over runs from the current user to the new processor, with no start or
            // finish time.
            await _orderTransformationRepository.InsertAsync(new OrderTransformation(GuidGenerator.Create(), order.Id,
                process.Id, CurrentUser.Id, user.UserId, user.OrganizationUnitId, null, null, CurrentTenant.Id));
        }
        await JoinAsync(order, dutyUsers.Select(x => x.UserId));
        // Only a Wait order moves to Created; any other status is left as it is.
        if (order.Status == OrderStatus.Wait) order.SetStatus(OrderStatus.Created);
        // The message lists the dispatched users joined by a separator, using the user id where a
        // name is null.
        await _orderLogManager.LogAsync(order.Id, CurrentUser.Id ?? Guid.Empty, OrderLogTypes.Dispatch,
            "分派工单给" + string.Join("、", dutyUsers.Select(x => x.UserName ?? x.UserId.ToString())));
    }

    /// <summary>Adds helpers of the duty user <paramref name="dutyUserId"/> and joins them to the channel.</summary>
    public async Task AddDutyWithUsers(Order order, Guid dutyUserId, List<WithUserId> users)
    {
        // Unlike AddDutyUsers, this creates no processes, hand-overs or log entries, and a null
        // users list throws.
        foreach (var user in users) order.AddDutyWithUser(dutyUserId, user.UserId, user.OrganizationUnitId);
        await JoinAsync(order, users.Select(x => x.UserId));
    }

    public Task CopyToUsers(Order order, List<WithUserId> users)
    {
        // A null list adds nothing, and these users are not joined to the chat channel.
        foreach (var user in users ?? new()) order.AddCopyToUser(user.UserId, user.OrganizationUnitId);
        return Task.CompletedTask;
    }

    /// <summary>Replaces the order's tags by text, creating the tags that don't exist yet.</summary>
    public async Task SetTagsAsync(Order order, IEnumerable<string> tags)
    {
        // Null leaves the tags untouched, while an empty list clears them all.
        if (tags == null) return;
        order.ClearTags();
        var query = await _tagRepository.GetQueryableAsync();
        // Blank texts are dropped and repeats are taken once, compared as exact, case-sensitive
        // text.
        foreach (var text in tags.Where(x => !x.IsNullOrWhiteSpace()).Distinct())
        {
            // Reuses a tag with exactly this text, otherwise inserts a new one saved at once
            // before it is linked to the order.
            var tag = await query.FirstOrDefaultAsync(x => x.Text == text)
                      ?? await _tagRepository.InsertAsync(new Tag(GuidGenerator.Create(), text), true);
            order.AddTag(tag);
        }
    }

    public Task AddAttachments(Order order, IEnumerable<string> fileTokens)
    {
        // Null or blank tokens are ignored, and a token already on the order is not added again,
        // so repeating a call adds nothing new.
        foreach (var token in (fileTokens ?? []).Where(x => !x.IsNullOrWhiteSpace()).Distinct())
            if (order.Attachments.All(x => x.FileToken != token)) order.AddAttachment(token);
        return Task.CompletedTask;
    }

    public Task AddSpareParts(Order order, List<OrderSparePart> spareParts)
    {
        // Parts are added as given with no duplicate check; a null list throws.
        foreach (var part in spareParts) order.AddSparePart(part);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing when the order has no chat channel; duplicate ids are removed before the join
    /// request.
    /// </summary>
    private async Task JoinAsync(Order order, IEnumerable<Guid> userIds)
    {
        if (order.ChatChannelId != null)
            await _chatChannelAppService.JoinAsync(order.ChatChannelId.Value, new UserListDto { UserIds = userIds.Distinct().ToList() });
    }
}

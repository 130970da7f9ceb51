/*
 * Drives the "order-process" service end to end through HostFixture. OrderProcessing creates
 * orders with duty users and finds each user's process on an order token. It wraps calls as {
 * input: { orderId, processId, ... } } and posts them as the user's name. Most facts create their
 * own order, call processing methods, reread the order as Admin, and assert process statuses,
 * records, logs or refusal codes. Fixture subclasses pass workflow configuration switches to
 * HostFixture, so the pause and completion scenarios run under each switch combination.
 */
using System.Net;
using System.Security.Claims;
using Jalrinix.Basals.Workflows;
using Jalrinix.DynamicForm.Forms;
using Jalrinix.PositionManagement.Positions;
using Jalrinix.WorkOrder.AssetAndDevices;
using Jalrinix.WorkOrder.Orders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using static Jalrinix.WorkOrder.Tests.HostFixture;

namespace Jalrinix.WorkOrder.Tests;

/// <summary>Orders and their processes as the processing jobs see them.</summary>
public static class OrderProcessing
{
    /// <summary>
    /// Route segment for every processing call; ProcessTests and the completion tests reuse it
    /// rather than repeat the string.
    /// </summary>
    public const string Service = "order-process";

    /// <summary>
    /// Maps an id to the caller name HostFixture signs in as; any id other than ZhangsanId or
    /// LisiId falls back to Admin, so AdminId and an unknown Guid both act as Admin.
    /// </summary>
    public static string Name(Guid user) => user == ZhangsanId ? Zhangsan : user == LisiId ? Lisi : Admin;

    /// <summary>
    /// Duty users are sent in the given order, and asserts such as [1, 0] on "processes" read the
    /// processes in that same order.
    /// </summary>
    public static Task<JToken> OrderAsync(this HostFixture host, string title, params Guid[] users) =>
        host.CreateOrderAsync(new { title, dutyUsers = users.Select(userId => new { userId }) });

    /// <summary>
    /// Order tokens go stale after any call, so facts reread through this before asserting and
    /// usually reassign their local variable.
    /// </summary>
    public static async Task<JToken> GetAsync(this HostFixture host, JToken order) =>
        (await host.OkAsync(Admin, "order", "get", new { id = order["id"] }))!;

    /// <summary>
    /// Finds a process by its current processor, not by its duty user, so after a Transform or
    /// Reassign the process must be looked up by the new processor; First throws when no process
    /// matches.
    /// </summary>
    public static JToken Of(this JToken order, Guid user) => order["processes"]!.First(p => (Guid)p["currentProcessor"]! == user);

    /// <summary>{ input: { orderId, processId: the user's process, ...more } }.</summary>
    public static object Input(JToken order, Guid user, object? more = null)
    {
        // The extra fields are turned into a JObject so orderId and processId can sit beside them;
        // a null argument becomes an empty object, and any orderId or processId in it is
        // overwritten below.
        var input = JObject.FromObject(more ?? new { });
        input["orderId"] = order["id"];
        // The process id comes from the token passed in, so a stale token still works as long as
        // the user held the process when it was read.
        input["processId"] = order.Of(user)["id"];
        // Endpoints such as pause-order and restart read flat bodies instead, so facts build those
        // by hand.
        return new { input };
    }

    /// <summary>
    /// Posts as the named user through OkAsync and returns its result; for reply-order and process
    /// that result is the record the call created.
    /// </summary>
    public static Task<JToken?> DoAsync(this HostFixture host, Guid user, string method, JToken order, object? more = null) =>
        host.OkAsync(Name(user), Service, method, Input(order, user, more));

    /// <summary>Starts the user's process and completes it.</summary>
    public static async Task CompleteAsync(this HostFixture host, JToken order, Guid user)
    {
        // The process must be started before it can be completed; calling processing-order again
        // on a started process is refused with OrderProcessIsProcessing.
        await host.DoAsync(user, "processing-order", order);
        await host.DoAsync(user, "process", order, new { processType = "Complete" });
    }
}

/// <summary>
/// One HostFixture is shared by every fact here, so data from other facts stays in the database;
/// facts only assert on orders they create and filter records by orderId.
/// </summary>
public class ProcessTests(HostFixture host) : IClassFixture<HostFixture>
{
    private const string Service = OrderProcessing.Service;

    /// <summary>
    /// Expects 403 and returns the error code, or the message when there is no code; permission
    /// refusals come back as messages, which facts check with Assert.Contains.
    /// </summary>
    private async Task<string> RefusedAsync(string user, string method, object body)
    {
        var (status, result) = await host.CallAsync(user, Service, method, body);
        Assert.Equal(HttpStatusCode.Forbidden, status);
        return (string?)result!["error"]!["code"] ?? (string)result["error"]!["message"]!;
    }

    /// <summary>
    /// Lists records as Admin; the filters are passed through as given, and the page carries
    /// "items" and "totalCount".
    /// </summary>
    private async Task<JToken> RecordsAsync(object input) => (await host.OkAsync(Admin, Service, "get-records", new { input }))!;

    [Fact]
    public async Task Read_order_marks_the_hand_over_viewed_and_records_the_reading()
    {
        var order = await host.OrderAsync("Read pump", ZhangsanId, LisiId);
        // Only Zhangsan reads; Lisi's process is the control that must stay unviewed.
        await host.DoAsync(ZhangsanId, "read-order", order);
        order = await host.GetAsync(order);

        Assert.True((bool)order.Of(ZhangsanId)["transforms"]![0]!["viewed"]!);
        Assert.False((bool)order.Of(LisiId)["transforms"]![0]!["viewed"]!);
        // Single() requires read-order to add exactly one record to this order and creation to add
        // none.
        Assert.Equal("【张三】查看了信息", (string)(await RecordsAsync(new { orderId = order["id"] }))["items"]!.Single()["processInfo"]!);
    }

    [Fact]
    public async Task Processing_order_starts_the_users_process_and_the_order()
    {
        var order = await host.OrderAsync("Start pump", ZhangsanId, LisiId);
        // The order is never started separately; starting one process is expected to start the
        // order too.
        await host.DoAsync(ZhangsanId, "processing-order", order);
        order = await host.GetAsync(order);

        Assert.Equal((int)OrderStatus.Doing, (int)order["status"]!);
        Assert.NotNull((DateTime?)order["realStartTime"]);
        // 1 is Zhangsan's started process and 0 is Lisi's untouched one; one user starting does
        // not start the others.
        Assert.Equal([1, 0], order["processes"]!.Select(p => (int)p["processStatus"]!));
    }

    [Fact]
    public async Task Reply_order_records_text_and_tags_and_adds_helpers_articles_and_spare_parts()
    {
        var order = await host.OrderAsync("Reply pump", ZhangsanId);
        var article = Guid.NewGuid();
        // One reply carries text, tags, a helper, an article and a spare part, so each may be
        // checked against the returned record or the reread order.
        var record = await host.DoAsync(ZhangsanId, "reply-order", order, new
        {
            text = "seal worn", tags = new[] { "leak", "seal" }, dutyWithUsers = new[] { new { userId = LisiId } },
            articles = new[] { new { articleId = article, articleTitle = "Seals" } },
            spareParts = new[] { new { sparePartId = Guid.NewGuid(), name = "Seal", code = "S-1", count = 2 } }
        });
        order = await host.GetAsync(order);

        // Tuple comparison checks text and record type 4 in a single assert.
        Assert.Equal(("seal worn", 4), ((string)record!["text"]!, (int)record["type"]!));
        Assert.Equal(["leak", "seal"], record["tags"]!.Select(x => (string)x!));
        // The spare part points to the reply record by orderProcessRecordId, so spare parts are
        // tied to the reply that added them.
        Assert.Equal((Guid)record["id"]!, (Guid)order["spareParts"]!.Single()["orderProcessRecordId"]!);
        Assert.Equal(LisiId, (Guid)order["dutyWithUsers"]!.Single()["userId"]!);
        Assert.Equal(article, (Guid)order["articles"]!.Single()["articleId"]!);
    }

    [Fact]
    public async Task Process_transform_hands_the_process_to_the_next_user_to_start_afresh()
    {
        var order = await host.OrderAsync("Transform pump", ZhangsanId);
        await host.DoAsync(ZhangsanId, "processing-order", order);
        // The returned record's processInfo is the log text naming both the old and the new
        // processor.
        var record = await host.DoAsync(ZhangsanId, "process", order, new { processType = "Transform", nextProcessor = AdminId });
        // Looked up by AdminId because the process now has Admin as its current processor.
        var process = (await host.GetAsync(order)).Of(AdminId);

        Assert.Equal("【处理工单】【张三】流转工单给【管理员】", (string)record!["processInfo"]!);
        Assert.Equal(0, (int)process["processStatus"]!);
        // Status drops back to 0 so Admin must start afresh, while transforms keep the history:
        // the first hand-over to Zhangsan, then the one to Admin.
        Assert.Equal([ZhangsanId, AdminId], process["transforms"]!.Select(t => (Guid)t["nextProcessor"]!));
    }

    [Fact]
    public async Task Process_close_closes_only_that_process()
    {
        var order = await host.OrderAsync("Close pump", ZhangsanId, LisiId);
        await host.DoAsync(ZhangsanId, "processing-order", order);
        await host.DoAsync(ZhangsanId, "process", order, new { processType = "Close" });
        order = await host.GetAsync(order);

        // Closing sets only Zhangsan's process to 3; Lisi's stays 0 and the order stays Doing, so
        // one closed process does not end the order.
        Assert.Equal([3, 0], order["processes"]!.Select(p => (int)p["processStatus"]!));
        Assert.Equal((int)OrderStatus.Doing, (int)order["status"]!);
    }

    [Fact]
    public async Task Get_records_filters_by_type_process_and_tags_and_pages()
    {
        var order = await host.OrderAsync("Records pump", ZhangsanId, LisiId);
        await host.DoAsync(ZhangsanId, "processing-order", order);
        await host.DoAsync(ZhangsanId, "reply-order", order, new { text = "a", tags = new[] { "first" } });
        await host.DoAsync(ZhangsanId, "reply-order", order, new { text = "b", tags = new[] { "second" } });
        var id = order["id"];
        // Reads totalCount rather than counting items, so paging does not change the number.
        int Count(JToken page) => (int)page["totalCount"]!;

        // Four records for the order in all; of them two are Send and one is Return, and each
        // later filter narrows this same set.
        Assert.Equal(4, Count(await RecordsAsync(new { orderId = id })));
        Assert.Equal(2, Count(await RecordsAsync(new { orderId = id, recordType = "Send" })));
        Assert.Equal(1, Count(await RecordsAsync(new { orderId = id, recordType = "Return" })));
        // Only reply "a" carries the tag "first", so the tag filter leaves a single item.
        Assert.Equal("a", (string)(await RecordsAsync(new { orderId = id, tags = new[] { "first" } }))["items"]!.Single()["text"]!);
        // Only Zhangsan acted, so filtering by Lisi's process id gives zero records.
        Assert.Equal(0, Count(await RecordsAsync(new { orderId = id, processId = order.Of(LisiId)["id"] })));
        // Of the two Send records, skipping one and taking one yields the reply with text "a",
        // which fixes the order Send records are listed in.
        Assert.Equal("a", (string)(await RecordsAsync(new { orderId = id, recordType = "Send", skipCount = 1, maxResultCount = 1 }))["items"]!.Single()["text"]!);
    }

    [Fact]
    public async Task Reassign_order_gives_the_process_to_another_user_and_logs_it()
    {
        var order = await host.OrderAsync("Reassign pump", ZhangsanId);
        // Admin reassigns Zhangsan's process before anyone started it; a not yet started process
        // is accepted, while a completed one is refused (see the reassign refusal fact).
        await host.OkAsync(Admin, Service, "reassign-order", OrderProcessing.Input(order, ZhangsanId, new { nextProcessor = LisiId }));
        order = await host.GetAsync(order);

        // After reassigning, the process is found by LisiId, and its transforms keep Zhangsan then
        // Lisi.
        Assert.Equal([ZhangsanId, LisiId], order.Of(LisiId)["transforms"]!.Select(t => (Guid)t["nextProcessor"]!));
        // The log list holds other entries too, so only membership of the Reassign type is
        // checked.
        Assert.Contains((int)OrderLogTypes.Reassign, order["orderLogs"]!.Select(l => (int)l["type"]!));
    }

    [Fact]
    public async Task Pause_through_the_audit_workflow_records_the_application_and_the_approval_callback_alone_pauses_for_the_processor()
    {
        var order = await host.OrderAsync("Pause pump", LisiId);
        await host.DoAsync(LisiId, "processing-order", order);
        // A local function builds the flat pause-order body; userId names whose process is being
        // approved, and the process id comes from the order token as first read.
        object Approval(Guid user) => new { workOrderId = order["id"], orderProcessId = order.Of(LisiId)["id"], remark = "approved", userId = user };
        // Before any application, Zhangsan's approval attempt is refused as not the processor.
        var beforeApplication = await RefusedAsync(Zhangsan, "pause-order", Approval(LisiId));
        // With this host's default workflow settings, pause only files an application: the process
        // stays at 1 and a record is written.
        await host.OkAsync(Lisi, Service, "pause", new { input = new { orderId = order["id"], orderProcessId = order.Of(LisiId)["id"], remark = "parts" } });
        var applied = (await host.GetAsync(order)).Of(LisiId);
        var records = await RecordsAsync(new { orderId = order["id"] });

        Assert.Equal((1, "【李四】发起了暂停申请。"), ((int)applied["processStatus"]!, (string)records["items"]![0]!["processInfo"]!));
        // Three refusals in one assert: Zhangsan before the application, an anonymous call (401),
        // and Admin approving for Zhangsan, who holds no process on this order.
        Assert.Equal(("WorkOrder:YouAreNotProcessor", HttpStatusCode.Unauthorized, "WorkOrder:YouAreNotProcessor"),
            (beforeApplication, (await host.CallAsync(null, Service, "pause-order", Approval(LisiId))).Status, await RefusedAsync(Admin, "pause-order", Approval(ZhangsanId))));
        // Admin approving with Lisi's userId succeeds and moves her process to 4, the paused
        // status.
        await host.OkAsync(Admin, Service, "pause-order", Approval(LisiId));
        Assert.Equal(4, (int)(await host.GetAsync(order)).Of(LisiId)["processStatus"]!);
    }

    /// <summary>The user pauses their own process.</summary>
    private Task<JToken?> PauseOrderAsync(JToken order, Guid user) => host.OkAsync(OrderProcessing.Name(user), Service, "pause-order",
        new { workOrderId = order["id"], orderProcessId = order.Of(user)["id"], remark = "approved" });

    [Fact]
    public async Task Pause_order_pauses_the_process_and_the_order_once_every_process_is_paused()
    {
        var order = await host.OrderAsync("Pause order pump", ZhangsanId, LisiId);
        // pause-order here is called by the processor without a prior pause application or start.
        await PauseOrderAsync(order, ZhangsanId);
        var first = await host.GetAsync(order);
        await PauseOrderAsync(order, LisiId);
        var last = await host.GetAsync(order);

        // After the first pause, Zhangsan's process is 4 while Lisi's stays 0 and the order stays
        // Created; the order becomes Pause only once the last process is paused.
        Assert.Equal([4, 0], first["processes"]!.Select(p => (int)p["processStatus"]!));
        Assert.Equal((int)OrderStatus.Created, (int)first["status"]!);
        Assert.Equal((int)OrderStatus.Pause, (int)last["status"]!);
        // items[0] is the latest action in this and the audited pause fact, so the asserts expect
        // records newest first.
        var record = (await RecordsAsync(new { orderId = order["id"] }))["items"]![0]!;
        Assert.Equal(("【李四】暂停了工单流程", "approved"), ((string)record["processInfo"]!, (string)record["remark"]!));
    }

    [Fact]
    public async Task Restart_resumes_the_paused_process_and_the_order()
    {
        var order = await host.OrderAsync("Restart pump", LisiId);
        await PauseOrderAsync(order, LisiId);
        // restart takes a flat body with the process id only; it resets the process to 1 and the
        // order to Doing.
        await host.OkAsync(Lisi, Service, "restart", new { orderProcessId = order.Of(LisiId)["id"] });
        order = await host.GetAsync(order);

        Assert.Equal((1, (int)OrderStatus.Doing), ((int)order.Of(LisiId)["processStatus"]!, (int)order["status"]!));
    }

    [Fact]
    public async Task Bind_form_adds_a_form_instance_that_update_extra_form_completes()
    {
        var form = Guid.NewGuid();
        // The form is seeded straight into the database, because bind-form refuses an unknown form
        // id with 404.
        await host.DbAsync(db => { db.Forms.Add(new Form(form, "Check list")); return Task.CompletedTask; });
        var order = await host.OrderAsync("Form pump", ZhangsanId);
        var processId = order.Of(ZhangsanId)["id"];
        await host.OkAsync(Zhangsan, Service, "bind-form", new { input = new { processId, formId = form, name = "Check list", necessary = true } });
        var bound = (await host.GetAsync(order)).Of(ZhangsanId)["extraForms"]!.Single();
        // The instance id to update comes from the bound entry read back from the order.
        await host.OkAsync(Zhangsan, Service, "update-extra-form", new { input = new { processId, formInstanceId = bound["formInstanceId"], submitted = true } });
        var updated = (await host.GetAsync(order)).Of(ZhangsanId)["extraForms"]!.Single();

        Assert.Equal(("Check list", true, false), ((string)bound["name"]!, (bool)bound["necessary"]!, (bool)bound["completed"]!));
        // Submitting marks the instance completed while audited stays false, so a necessary form
        // completes on submission here.
        Assert.Equal((true, false, true), ((bool)updated["submitted"]!, (bool)updated["audited"]!, (bool)updated["completed"]!));
    }

    [Fact]
    public async Task Processing_jobs_refuse_a_stopped_order_anothers_process_and_a_wrong_state()
    {
        // paused = true creates an order that was never started; its refusal code, unlike the
        // others, has no "WorkOrder:" prefix.
        var stopped = await host.CreateOrderAsync(new { title = "Stopped pump", paused = true, dutyUsers = new[] { new { userId = ZhangsanId } } });
        var order = await host.OrderAsync("Refusing pump", ZhangsanId, LisiId);
        await host.DoAsync(ZhangsanId, "processing-order", order);
        // Lisi's process input, used below by Zhangsan to prove he cannot act on it.
        var lisisProcess = OrderProcessing.Input(order, LisiId);

        Assert.Equal("OrderNotStarted", await RefusedAsync(Zhangsan, "processing-order", OrderProcessing.Input(stopped, ZhangsanId)));
        Assert.Equal("WorkOrder:OrderProcessNotFound", await RefusedAsync(Zhangsan, "processing-order", lisisProcess));
        Assert.Equal("WorkOrder:OrderProcessIsProcessing", await RefusedAsync(Zhangsan, "processing-order", OrderProcessing.Input(order, ZhangsanId)));
        // Transform naming Lisi, who already holds a process on this order, is refused.
        Assert.Equal("WorkOrder:CannotAppointProcessor", await RefusedAsync(Zhangsan, "process", OrderProcessing.Input(order, ZhangsanId, new { processType = "Transform", nextProcessor = LisiId })));
        // A together list that includes the caller is refused.
        Assert.Equal("WorkOrder:TogetherCannotContainYourself", await RefusedAsync(Zhangsan, "process", OrderProcessing.Input(order, ZhangsanId, new { together = new[] { ZhangsanId } })));
        Assert.Equal("WorkOrder:YouAreNotProcessor", await RefusedAsync(Lisi, "process", OrderProcessing.Input(order, LisiId, new { processType = "Complete" })));
        Assert.Equal("WorkOrder:YouAreNotProcessor", await RefusedAsync(Zhangsan, "pause", new { input = new { orderId = order["id"], orderProcessId = order.Of(LisiId)["id"] } }));
        Assert.Equal("WorkOrder:YouAreNotProcessor", await RefusedAsync(Zhangsan, "restart", new { orderProcessId = order.Of(ZhangsanId)["id"] }));
        Assert.Equal("WorkOrder:OrderProcessNotFound", await RefusedAsync(Zhangsan, "bind-form", new { input = new { processId = order.Of(LisiId)["id"], formId = Guid.NewGuid() } }));
        // The caller's own process with an unknown form id is refused with 404 rather than 403.
        Assert.Equal(HttpStatusCode.NotFound, (await host.CallAsync(Zhangsan, Service, "bind-form", new { input = new { processId = order.Of(ZhangsanId)["id"], formId = Guid.NewGuid() } })).Status);
        // The fault-analysis callback with an unknown businessId still answers 204.
        Assert.Equal(HttpStatusCode.NoContent, (await host.CallAsync(Admin, Service, "fault-analysis-workflow-callback", new { input = new { businessId = Guid.NewGuid().ToString(), result = "Complete" } })).Status);
    }

    [Fact]
    public async Task Reassign_order_needs_the_permission_creatorship_and_a_started_order()
    {
        // Zhangsan is the creator here, so the next two refusals separate the permission check
        // from the creator check.
        var byZhangsan = await host.CreateOrderAsync(new { title = "Zhangsan's pump", dutyUsers = new[] { new { userId = LisiId } } }, Zhangsan);
        var stopped = await host.CreateOrderAsync(new { title = "Stopped reassign pump", paused = true, dutyUsers = new[] { new { userId = LisiId } } });
        var own = await host.OrderAsync("Own reassign pump", LisiId);
        // Every reassign here moves Lisi's process to Admin.
        object To(JToken order) => OrderProcessing.Input(order, LisiId, new { nextProcessor = AdminId });

        // Zhangsan lacks the permission, and the message names it.
        Assert.Contains("WorkOrder.Order.Reassign", await RefusedAsync(Zhangsan, "reassign-order", To(byZhangsan)));
        // Admin has the permission but did not create this order, and is still refused.
        Assert.Contains("Reassign", await RefusedAsync(Admin, "reassign-order", To(byZhangsan)));
        Assert.Contains("Reassign", await RefusedAsync(Admin, "reassign-order", To(stopped)));
        await host.DoAsync(LisiId, "processing-order", own);
        await host.DoAsync(LisiId, "process", own, new { processType = "Complete" });
        // Once Lisi's process is completed, reassigning it is refused with
        // OrderProcessHasProcessed.
        Assert.Equal("WorkOrder:OrderProcessHasProcessed", await RefusedAsync(Admin, "reassign-order", To(own)));
    }

    [Fact]
    public async Task Order_authorization_handler_grants_each_operation_only_by_its_rule()
    {
        var byAdmin = await host.OrderAsync("Admin's handler pump", LisiId);
        var byZhangsan = await host.CreateOrderAsync(new { title = "Zhangsan's handler pump", dutyUsers = new[] { new { userId = LisiId } } }, Zhangsan);
        var stopped = await host.CreateOrderAsync(new { title = "Stopped handler pump", paused = true, dutyUsers = new[] { new { userId = LisiId } } });
        // Calls IAuthorizationService directly in a fresh scope, with a principal that carries
        // only a NameIdentifier claim, so only the order handler's rules decide.
        using var scope = host.App.Services.CreateScope();
        var authorization = scope.ServiceProvider.GetRequiredService<IAuthorizationService>();
        var orders = scope.ServiceProvider.GetRequiredService<IOrderRepository>();
        // Loads the entity through the repository because the handler receives the order object,
        // not its JSON.
        async Task<bool> Granted(Guid user, JToken order, OperationAuthorizationRequirement operation) =>
            (await authorization.AuthorizeAsync(new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.ToString())], "Test")),
                await orders.GetAsync((Guid)order["id"]!), operation)).Succeeded;
        var close = OrderOperations.Close; var visit = OrderOperations.ReturnVisit; var bind = OrderOperations.BindForm;
        // Expected grants: Admin may close Zhangsan's order but not visit or bind-form it,
        // Zhangsan may do none on his own order, Admin's own order allows visit and bind-form, a
        // stopped order refuses close, and an unknown operation is refused.
        var cases = new (Guid User, JToken Order, OperationAuthorizationRequirement Operation, bool Granted)[]
        {
            (AdminId, byZhangsan, close, true), (ZhangsanId, byZhangsan, close, false),
            (AdminId, byAdmin, visit, true), (AdminId, byZhangsan, visit, false), (ZhangsanId, byZhangsan, visit, false),
            (AdminId, byAdmin, bind, true), (AdminId, byZhangsan, bind, false), (ZhangsanId, byZhangsan, bind, false),
            (AdminId, stopped, close, false), (AdminId, byAdmin, new OperationAuthorizationRequirement { Name = "Unknown" }, false)
        };
        var granted = new List<(string, bool)>();
        // Cases run one by one; the scoped services are not used concurrently.
        foreach (var c in cases) granted.Add((c.Operation.Name, await Granted(c.User, c.Order, c.Operation)));

        // Comparing (name, granted) pairs makes a failure show which operation differed.
        Assert.Equal(cases.Select(c => (c.Operation.Name, c.Granted)), granted);
    }

    [Fact]
    public async Task The_hosts_position_business_collector_returns_the_work_order_group_and_the_deepest_workflow_is_defined()
    {
        using var scope = host.App.Services.CreateScope();
        var groups = await scope.ServiceProvider.GetRequiredService<IPositionBusinessManager>().GetGroupsAsync();

        // The WorkOrder group holds exactly one entry, keyed WorkOrder.GetList.
        Assert.Equal("WorkOrder.GetList", groups.Single(g => g.Name == "WorkOrder").Data.Single().Key);
        Assert.True(await scope.ServiceProvider.GetRequiredService<IWorkflowDefinitionManager>().IsEnabledAsync("work-order.outsource"));
    }
}

/// <summary>
/// Configuration override given to HostFixture switches off the pause-audit workflow for this host
/// only.
/// </summary>
public class PauseWithoutAuditFixture() : HostFixture(new() { ["Workflows:work-order.pause.order"] = "false" });

public class PauseWithoutAuditTests(PauseWithoutAuditFixture host) : IClassFixture<PauseWithoutAuditFixture>
{
    [Fact]
    public async Task Pause_without_the_audit_workflow_pauses_the_process_and_the_order_at_once()
    {
        var order = await host.OrderAsync("Direct pause pump", LisiId);
        await host.DoAsync(LisiId, "processing-order", order);
        // Same pause call as the audited fact, now with the workflow switched off.
        await host.OkAsync(Lisi, OrderProcessing.Service, "pause", new { input = new { orderId = order["id"], orderProcessId = order.Of(LisiId)["id"], remark = "parts" } });
        order = await host.GetAsync(order);

        // Without audit, the process goes straight to 4 and the order to Pause, where the audited
        // fact left the process at 1.
        Assert.Equal((4, (int)OrderStatus.Pause), ((int)order.Of(LisiId)["processStatus"]!, (int)order["status"]!));
    }
}

/// <summary>Completing every process of an order of a crucial device, then the fault-analysis callback, under each workflow switch.</summary>
public abstract class CompletionTests<T>(T host, OrderStatus completed, OrderLogTypes[] workflows, OrderStatus afterCallback)
    : IClassFixture<T> where T : HostFixture
{
    [Fact]
    public async Task Completing_every_process_and_the_fault_analysis_callback_end_the_order_as_the_workflow_switches_say()
    {
        var device = Guid.NewGuid();
        // Seeds a device straight into the database so the order can refer to it by id.
        await host.DbAsync(db => { db.Devices.Add(new Device(device, null, device, "P-02", "2号泵", "泵房", true)); return Task.CompletedTask; });
        var order = await host.CreateOrderAsync(new { title = "Crucial pump", device = new { id = device },
            dutyUsers = new[] { new { userId = ZhangsanId }, new { userId = LisiId } } });
        // Completing the first of two processes leaves the order Doing.
        await host.CompleteAsync(order, ZhangsanId);
        var first = await host.GetAsync(order);
        await host.CompleteAsync(order, LisiId);
        var all = await host.GetAsync(order);
        // The callback finds the order by businessId, its id as a string.
        await host.OkAsync(Admin, OrderProcessing.Service, "fault-analysis-workflow-callback", new { input = new { businessId = order["id"]!.ToString(), result = "Complete" } });

        Assert.Equal((int)OrderStatus.Doing, (int)first["status"]!);
        Assert.Equal((int)completed, (int)all["status"]!);
        // Skip(2) passes over the first two log entries; the rest must equal the workflow logs
        // this subclass expects, none at all by default.
        Assert.Equal(workflows, all["orderLogs"]!.Select(l => (OrderLogTypes)(int)l["type"]!).Skip(2));
        Assert.Equal((int)afterCallback, (int)(await host.GetAsync(order))["status"]!);
    }
}

/// <summary>
/// Default switches: completion ends the order at Completed, no workflow log, and the callback
/// leaves it Completed.
/// </summary>
public class DefaultCompletionTests(HostFixture host) : CompletionTests<HostFixture>(host, OrderStatus.Completed, [], OrderStatus.Completed);

public class CompletionAuditFixture() : HostFixture(new() { ["Workflows:work-order.complete.order.process"] = "true" });

/// <summary>
/// Completion audit on: the order waits in Audit with a FlowStarted log, and the callback does not
/// move it.
/// </summary>
public class CompletionAuditTests(CompletionAuditFixture host)
    : CompletionTests<CompletionAuditFixture>(host, OrderStatus.Audit, [OrderLogTypes.FlowStarted], OrderStatus.Audit);

public class FaultAnalysisFixture() : HostFixture(new()
{
    ["Workflows:work-order.fault.analysis"] = "true", ["Workflows:work-order.complete.order.process"] = "true"
});

/// <summary>
/// Both switches on: the fault-analysis log is written instead of FlowStarted, and the callback
/// leaves the order in Audit.
/// </summary>
public class FaultAnalysisTests(FaultAnalysisFixture host) : CompletionTests<FaultAnalysisFixture>(host, OrderStatus.Audit,
    [OrderLogTypes.StartFaultAnalysisFlowable], OrderStatus.Audit);

public class FaultAnalysisOnlyFixture() : HostFixture(new() { ["Workflows:work-order.fault.analysis"] = "true" });

/// <summary>
/// Fault analysis alone: the order waits in Audit until the callback moves it to Completed.
/// </summary>
public class FaultAnalysisOnlyTests(FaultAnalysisOnlyFixture host) : CompletionTests<FaultAnalysisOnlyFixture>(host, OrderStatus.Audit,
    [OrderLogTypes.StartFaultAnalysisFlowable], OrderStatus.Completed);

/*
 * Integration tests that drive the order, order-process, order-lookup, order-category-finding and
 * order-statistics endpoints through HostFixture. Each test creates its own orders and then checks
 * them, mostly in a single tuple or list assertion. OrderFixture registers a RemindLog to capture
 * remind events, and BackFillWorkflowFixture turns two workflows on through settings. All tests of
 * one class share one host and database. For that reason list and search tests filter by a random
 * key, and the event test picks out its own event. OrderTestBase supplies shorthand for calls,
 * creating orders for their ids, seeding rows and reading one field from each JSON item.
 */
using System.Net;
using Jalrinix.DynamicForm.Forms;
using Jalrinix.DynamicForm.Tags;
using Jalrinix.WorkOrder.AssetAndDevices;
using Jalrinix.WorkOrder.Categories;
using Jalrinix.WorkOrder.Orders;
using Jalrinix.WorkOrder.Processing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Volo.Abp.EventBus;
using Xunit;
using static Jalrinix.WorkOrder.Tests.HostFixture;

namespace Jalrinix.WorkOrder.Tests;

/// <summary>
/// Collects every WorkOrderRemindEventData handed to it by the local event bus, in arrival order.
/// </summary>
public class RemindLog : ILocalEventHandler<WorkOrderRemindEventData>
{
    public List<WorkOrderRemindEventData> Events { get; } = new();
    public Task HandleEventAsync(WorkOrderRemindEventData data) { Events.Add(data); return Task.CompletedTask; }
}

public class OrderFixture : HostFixture
{
    public RemindLog Reminds { get; }
    public OrderFixture() : this(new RemindLog()) { }
    /// <summary>
    /// The same RemindLog instance is registered as a singleton and exposed as Reminds, so the
    /// tests read exactly the list the handler fills; that is why the private constructor takes it
    /// as a parameter.
    /// </summary>
    private OrderFixture(RemindLog reminds) : base(new(), s => s.AddSingleton<ILocalEventHandler<WorkOrderRemindEventData>>(reminds)) => Reminds = reminds;
}

public class BackFillWorkflowFixture : HostFixture
{
    /// <summary>
    /// The keys follow the Workflows:&lt;business key&gt; form that WorkflowDefinitionManager
    /// parses as a bool. "true" therefore turns these two workflows on whatever the definitions'
    /// IsEnabled says.
    /// </summary>
    public BackFillWorkflowFixture() : base(new()
    {
        ["Workflows:work-order.fault.analysis"] = "true", ["Workflows:work-order.complete.order.process"] = "true"
    }) { }
}

public abstract class OrderTestBase(HostFixture host)
{
    protected HostFixture Host { get; } = host;

    /// <summary>
    /// Duty or copy-to user entries, each an object that carries only a userId.
    /// </summary>
    protected static readonly object[] ToZhangsan = [new { userId = ZhangsanId }], ToLisi = [new { userId = LisiId }];

    /// <summary>
    /// Defaults to the admin user and the order service; the body is passed on unchanged.
    /// </summary>
    protected Task<JToken?> Ok(string method, object body, string user = Admin, string service = "order") =>
        Host.OkAsync(user, service, method, body);

    /// <summary>
    /// Wraps the input as { input }, the shape create expects, and returns only the new order's id
    /// string.
    /// </summary>
    protected async Task<string> IdOf(object input, string user = Admin) => (string)(await Ok("create", new { input }, user))!["id"]!;

    /// <summary>
    /// Adds all the rows to one context, so they are saved together in a single SaveChangesAsync.
    /// </summary>
    protected Task Rows(params object[] rows) => Host.DbAsync(db => { db.AddRange(rows); return Task.CompletedTask; });

    /// <summary>
    /// The list must not be null and every item must have the named field; each value is converted
    /// with ToObject.
    /// </summary>
    protected static IEnumerable<T> Each<T>(IEnumerable<JToken>? list, string name) => list!.Select(x => x[name]!.ToObject<T>()!);
}

public class OrderTests(OrderFixture host) : OrderTestBase(host), IClassFixture<OrderFixture>
{
    private readonly OrderFixture _host = host;

    [Fact]
    public async Task Create_dispatches_to_each_duty_user_and_get_returns_the_whole_order()
    {
        var created = await _host.OkAsync(Admin, "order", "create", new
        {
            input = new { title = "2号泵漏水", dutyUsers = new[] { new { userId = ZhangsanId }, new { userId = LisiId } } }
        });
        // Inserts a third process for Admin straight into the database, next to the ones made for
        // the two duty users. This is why get has to return three processes, and Admin's process
        // has no transforms.
        await _host.DbAsync(db => { db.OrderProcesses.Add(new OrderProcess(Guid.NewGuid(), (Guid)created!["id"]!, AdminId, null, null)); return Task.CompletedTask; });
        var order = await _host.OkAsync(Admin, "order", "get", new { id = created!["id"] });

        Assert.StartsWith("WO", (string)order!["code"]!);
        Assert.Equal("2号泵漏水", (string)order["title"]!);
        Assert.Equal(2, order["dutyUsers"]!.Count());
        Assert.Equal((3, 0), (order["processes"]!.Count(), order.Of(AdminId)["transforms"]!.Count()));
        Assert.NotEmpty(order["orderLogs"]!);
    }

    [Fact]
    public async Task A_call_without_a_user_is_401_and_without_the_permission_403()
    {
        // No user means no Authorization header, so 401; Guest is authenticated but lacks the
        // create permission, so 403.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.CallAsync(null, "order", "get", new { id = Guid.NewGuid() })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await _host.CallAsync(Guest, "order", "create", new { input = new { title = "x" } })).Status);
    }

    [Fact]
    public async Task Create_keeps_copy_to_users_tags_attachments_extra_forms_and_a_known_or_free_text_device()
    {
        var (device, form) = (Guid.NewGuid(), Guid.NewGuid());
        // Seeds the device and form rows that the create input below refers to by id.
        await Rows(new Device(device, null, device, "P-02", "2号泵", "泵房", true), new Form(form, "附表"));
        var known = await _host.CreateOrderAsync(new
        {
            title = "设备单", dutyUsers = ToZhangsan, copyToUsers = ToLisi, tags = new[] { "紧急", "泵" }, fileTokens = new[] { "f1", "f2" },
            device = new { id = device }, extraForms = new[] { new { formId = form, name = "附表", necessary = true } }
        });
        // A device given only by deviceCode is kept as free text: deviceId stays null and the code
        // is stored.
        var free = await _host.CreateOrderAsync(new { title = "自由设备", dutyUsers = ToZhangsan, device = new { deviceCode = "X-1" } });

        // Tags and file tokens are sorted before they are joined, so the check does not depend on
        // the order the server returns them in.
        Assert.Equal((device, "P-02", "泵房", LisiId, "泵紧急", "f1f2", true, (Guid?)null, "X-1"),
            ((Guid)known["deviceId"]!, (string)known["deviceCode"]!, (string)known["position"]!, (Guid)known["copyToUsers"]![0]!["id"]!,
                string.Concat(known["tags"]!.Values<string>().Order()), string.Concat(known["fileTokens"]!.Values<string>().Order()),
                (bool)known["extraForms"]![0]!["necessary"]!, (Guid?)free["deviceId"], (string)free["deviceCode"]!));
    }

    [Fact]
    public async Task Create_without_a_title_numbers_it_like_its_code_and_a_duty_department_copies_its_members()
    {
        // No title is given, so the order gets a generated one.
        var numbered = await _host.CreateOrderAsync(new { description = "无标题", dutyUsers = ToZhangsan });
        var department = await _host.CreateOrderAsync(new { title = "部门单", dutyOrganizationUnitId = RepairUnitId });
        var (title, code) = ((string)numbered["title"]!, (string)numbered["code"]!);
        using var scope = _host.App.Services.CreateScope();
        // GenerateDefaultTitle is called directly from a fresh scope for Zhangsan with the type
        // "维修"; only the text after the closing bracket is checked.
        var byCreator = await scope.ServiceProvider.GetRequiredService<OrderHelper>().GenerateDefaultTitle(ZhangsanId, "维修");

        // The generated title is 17 characters long. Its first 8 characters equal code characters
        // 2 to 9, the 8 after the "WO" prefix. From index 12 on it carries the same number as the
        // code's tail, and comparing both as ints lets their zero padding differ.
        Assert.Equal((17, code[2..10], int.Parse(code[10..])), (title.Length, title[..8], int.Parse(title[12..])));
        Assert.EndsWith("】张三(zhangsan)发起维修类型的工单", byCreator);
        // An order given only a duty department has no duty users and the status Wait. The unit's
        // members become copy-to users; here that is Zhangsan, tagged with RepairUnitId.
        Assert.Equal((OrderStatus.Wait, 0, ZhangsanId, RepairUnitId), (department["status"]!.ToObject<OrderStatus>(),
            department["dutyUsers"]!.Count(), (Guid)department["copyToUsers"]![0]!["id"]!, (Guid)department["copyToUsers"]![0]!["organizationUnitId"]!));
    }

    [Fact]
    public async Task Create_refuses_a_repeated_token_an_unknown_category_or_extra_form_and_an_order_without_duty()
    {
        // The same input object is sent again below, so the second create repeats this
        // createToken.
        var input = new { createToken = Guid.NewGuid().ToString(), title = "令牌", dutyUsers = ToZhangsan };
        await Ok("create", new { input });
        var replies = new[]
        {
            await _host.CallAsync(Admin, "order", "create", new { input }),
            await _host.CallAsync(Admin, "order", "create", new { input = new { title = "类目", categoryId = Guid.NewGuid(), dutyUsers = ToZhangsan } }),
            await _host.CallAsync(Admin, "order", "create", new { input = new { title = "无人" } }),
            await _host.CallAsync(Admin, "order", "create", new { input = new { title = "表单", dutyUsers = ToZhangsan, extraForms = new[] { new { formId = Guid.NewGuid() } } } })
        };

        // A repeated token, an unknown category and an order without duty are each refused with
        // 403; an unknown extra form gives 404.
        Assert.Equal([403, 403, 403, 404], replies.Select(x => (int)x.Status));
        Assert.Equal("WorkOrder:CategoryNotFound", (string)replies[1].Body!["error"]!["code"]!);
    }

    [Fact]
    public async Task Back_filled_order_completes_the_processes_with_their_records_and_the_order_when_no_workflow_is_on()
    {
        // OrderFixture turns no workflow on, so the back-filled order should complete at once.
        var code = (await _host.CreateOrderAsync(new
        {
            title = "补录单", isSupplement = true, realEndTime = "2026-01-01T10:00:00", supplementRecords = new object[]
            {
                new { dutyUserId = ZhangsanId, text = "换密封", tags = new[] { "密封" } }, new { dutyUserId = ZhangsanId, text = "试机" },
                new { dutyUserId = LisiId, text = "检查" }
            }
        }))["code"];
        var order = (await Ok("get-by-code", new { code }))!;
        // Takes the records from the first transform of each process, in the order the processes
        // are returned.
        var records = order["processes"]!.SelectMany(p => p["transforms"]![0]!["records"]!).ToList();

        // Two processes, one for Zhangsan and one for Lisi, both with status 2. Their records keep
        // the input order, the first record keeps its tag, and two log entries are written.
        Assert.Equal((OrderStatus.Completed, new DateTime(2026, 1, 1, 10, 0, 0), "2,2", "换密封,试机,检查", "密封", 2),
            (order["status"]!.ToObject<OrderStatus>(), (DateTime)order["realEndTime"]!, string.Join(",", Each<int>(order["processes"], "processStatus")),
                string.Join(",", Each<string>(records, "text")), (string)records[0]["tags"]![0]!, order["orderLogs"]!.Count()));
    }

    [Fact]
    public async Task Update_sets_the_given_fields_tags_copy_to_users_and_category_and_refuses_an_unknown_order()
    {
        var category = Guid.NewGuid();
        await Rows(new Category(category, "更新类目"));
        var id = await IdOf(new { title = "待改", dutyUsers = ToZhangsan, planStartTime = "2026-03-01T08:00:00", tags = new[] { "旧" } });
        // planStartTime 08:00 plus timeLimit 4 gives the expected planEndTime of 12:00 on the same
        // day.
        var order = (await Ok("update", new { id, input = new { description = "新描述", timeLimit = 4, tags = new[] { "新" }, copyToUsers = ToLisi, categoryId = category } }))!;
        var unknown = await _host.CallAsync(Admin, "order", "update", new { id = Guid.NewGuid(), input = new { description = "x" } });
        // The order is created by Zhangsan, and Admin's attempt to update it is expected to get
        // 403.
        var anothers = await _host.CallAsync(Admin, "order", "update", new { id = await IdOf(new { title = "别人的", dutyUsers = ToLisi }, Zhangsan), input = new { description = "x" } });
        var withoutChannel = await IdOf(new { title = "无群聊", dutyUsers = ToZhangsan });
        // Clears ChatChannelId through the change tracker; DbAsync saves it, so the following
        // update has to add copy-to users to an order without a chat channel.
        await _host.DbAsync(async db => db.Entry((await db.Orders.FindAsync(Guid.Parse(withoutChannel)))!).Property(x => x.ChatChannelId).CurrentValue = null);
        var copied = (await Ok("update", new { id = withoutChannel, input = new { copyToUsers = ToLisi } }))!;

        Assert.Equal(("新描述", new DateTime(2026, 3, 1, 12, 0, 0), "新", LisiId, category, "WorkOrder:OrderNotFound"),
            ((string)order["description"]!, (DateTime)order["planEndTime"]!, (string)order["tags"]!.Single()!, (Guid)order["copyToUsers"]![0]!["id"]!,
                (Guid)order["categoryId"]!, (string)unknown.Body!["error"]!["code"]!));
        Assert.Equal((HttpStatusCode.Forbidden, LisiId), (anothers.Status, (Guid)copied["copyToUsers"]![0]!["id"]!));
    }

    [Fact]
    public async Task Delete_closes_the_order_and_its_processes_only_with_the_permission_and_refuses_a_closed_or_paused_order()
    {
        // Created by Zhangsan, the creator, who still gets 403 on delete below because he lacks
        // the permission.
        var own = await IdOf(new { title = "张三的单", dutyUsers = ToLisi }, Zhangsan);
        var paused = await IdOf(new { title = "暂停单", paused = true, dutyUsers = ToLisi });
        var byCreatorWithoutPermission = await _host.CallAsync(Zhangsan, "order", "delete", new { id = own });
        await Ok("delete", new { id = own });
        var again = await _host.CallAsync(Admin, "order", "delete", new { id = own });
        var ofPaused = await _host.CallAsync(Admin, "order", "delete", new { id = paused });
        var (closed, kept) = ((await Ok("get", new { id = own }))!, (await Ok("get", new { id = paused }))!);

        // Expected in order: the creator is refused; deleting again is refused with
        // YouAreNotProcessor; the paused order is refused. The deleted order then has status
        // closed and its first process status 3, while the paused order stays Created.
        Assert.Equal((403, 403, "WorkOrder:YouAreNotProcessor", 403, OrderStatus.closed, 3, OrderStatus.Created),
            ((int)byCreatorWithoutPermission.Status, (int)again.Status, (string)again.Body!["error"]!["code"]!, (int)ofPaused.Status,
                closed["status"]!.ToObject<OrderStatus>(), (int)closed["processes"]![0]!["processStatus"]!, kept["status"]!.ToObject<OrderStatus>()));
    }

    [Fact]
    public async Task Sources_list_the_orders_made_from_an_order_and_the_tree_frees_a_child_once_its_own_children_are_closed()
    {
        var root = await IdOf(new { title = "源单", dutyUsers = ToZhangsan });
        var first = await IdOf(new { title = "子单一", sourceId = root, dutyUsers = ToZhangsan });
        var second = await IdOf(new { title = "子单二", sourceId = root, dutyUsers = ToZhangsan });
        // The grandchild hangs under first, so before it is deleted first may not create orders
        // and second may.
        var grandchild = await IdOf(new { title = "孙单", sourceId = first, dutyUsers = ToZhangsan });
        var sources = await Ok("get-source", new { sourceId = root });
        var tree = await Ok("get-source-multi-level", new { sourceId = root });
        await Ok("delete", new { id = grandchild });
        var after = await Ok("get-source-multi-level", new { sourceId = root });
        var refused = await _host.CallAsync(Zhangsan, "order", "get-source", new { sourceId = root });

        // Sources are compared as first then second, and the tree flags in the same order:
        // "FalseTrue" before the grandchild is deleted and "TrueTrue" after. Zhangsan gets 403 on
        // get-source.
        Assert.Equal((first + second, "FalseTrue", "TrueTrue", 403), (string.Concat(Each<string>(sources, "orderId")),
            string.Concat(Each<bool>(tree, "isCanCreateOrder")), string.Concat(Each<bool>(after, "isCanCreateOrder")), (int)refused.Status));
    }

    [Fact]
    public async Task Get_list_by_ids_answers_the_known_orders_with_their_people()
    {
        var ids = new[] { await IdOf(new { title = "批一", dutyUsers = ToZhangsan }), await IdOf(new { title = "批二", dutyUsers = ToLisi }) };
        // The unknown id appended to the two real ones is expected to be left out of the answer,
        // not to fail the call.
        var list = await Ok("get-listby-ids", new { ids = ids.Append(Guid.NewGuid().ToString()) });

        Assert.Equal((string.Concat(ids.Order()), 2), (string.Concat(Each<string>(list, "id").Order()), list!.Count(x => x["dutyUsers"]!.Count() == 1)));
    }

    [Fact]
    public async Task Personal_lists_filter_by_text_category_back_fill_delay_unit_and_page_with_counts_that_agree()
    {
        // A random 8-character prefix on every title, so the filter matches only this test's
        // orders; List removes it again, leaving only the suffix characters.
        var (key, category) = (Guid.NewGuid().ToString("N")[..8], Guid.NewGuid());
        await Rows(new Category(category, "列表类目"));
        var first = await _host.CreateOrderAsync(new { title = key + "甲", dutyUsers = ToLisi, categoryId = category });
        // Lisi starts processing 甲, which places it in Lisi's processing list.
        await Ok("processing-order", new { input = new { orderId = first["id"], processId = first["processes"]![0]!["id"] } }, Lisi, "order-process");
        await IdOf(new { title = key + "乙", isSupplement = true, supplementRecords = new[] { new { dutyUserId = LisiId, text = "补" } } });
        // Plan dates that have already passed, so 丙 counts as deferred.
        await IdOf(new { title = key + "丙", dutyUsers = ToLisi, planStartTime = "2020-01-01T08:00:00", planEndTime = "2020-01-02T08:00:00" });
        // Created by Zhangsan, so 丁 is absent from Admin's creator lists.
        await IdOf(new { title = key + "丁", dutyUsers = ToLisi }, Zhangsan);
        async Task<string> List(string method, object input, string user = Admin)
        {
            // Each list is turned into "totalCount:titles", for example "3:丙乙甲".
            var page = (await Ok(method, new { input }, user))!;
            return $"{page["totalCount"]}:" + string.Concat(Each<string>(page["items"], "title")).Replace(key, "");
        }

        // Admin's creator list holds 甲乙丙, filtered by category, back-fill or delay to one each.
        // Paging with maxResultCount 2 keeps the total at 3 but shows two titles. Zhangsan with
        // Headquarters finds nothing until child organizations are included, which brings in 丁.
        // Lisi has three pending orders and one being processed and not deferred.
        Assert.Equal(["3:丙乙甲", "1:甲", "1:乙", "1:丙", "3:甲乙", "0:", "1:丁", "3:丁丙甲", "1:甲"],
        [
            await List("get-list-by-creator", new { filter = key }), await List("get-list-by-creator", new { filter = key, categoryId = category }),
            await List("get-list-by-creator", new { filter = key, isSupplement = true }), await List("get-list-by-creator", new { filter = key, isDeferred = true }),
            await List("get-list-by-creator", new { filter = key, sorting = "title desc", maxResultCount = 2 }),
            await List("get-list-by-creator", new { filter = key, userId = ZhangsanId, organizationUnitId = HeadquartersId }),
            await List("get-list-by-creator", new { filter = key, userId = ZhangsanId, organizationUnitId = HeadquartersId, includeChildOrgs = true }),
            await List("get-list-by-pending", new { filter = key }, Lisi), await List("get-list-by-processing", new { filter = key, isDeferred = false }, Lisi)
        ]);
    }

    [Fact]
    public async Task Lookup_by_code_answers_the_order_and_nothing_for_an_unknown_code()
    {
        var code = (await _host.CreateOrderAsync(new { title = "查编号", dutyUsers = ToZhangsan }))["code"];
        // Guest, refused on order creation elsewhere, may still look an order up by code through
        // order-lookup.
        var found = await Ok("get-by-code", new { code }, Guest, "order-lookup");
        var unknown = await _host.CallAsync(Guest, "order-lookup", "get-by-code", new { code = "WO-none" });

        // An unknown code is answered with 204 and no body, not with an error.
        Assert.Equal(("查编号", HttpStatusCode.NoContent), ((string)found!["title"]!, unknown.Status));
    }

    [Fact]
    public async Task Notification_publishes_a_remind_event_from_the_current_user_to_the_recipients()
    {
        // The order id need not exist; the event is still published. The test picks its event by
        // this id because the RemindLog is shared by every test in the class.
        var order = Guid.NewGuid();
        await Ok("notification", new { input = new { userIds = new[] { LisiId }, ids = new[] { order } } }, Zhangsan, "order-lookup");
        var sent = _host.Reminds.Events.Single(x => x.Ids.Contains(order));

        // The sender's name comes from the current user, Zhangsan, and the recipients from
        // userIds.
        Assert.Equal(("张三", LisiId), (sent.SendUserName, sent.UserIds.Single()));
    }

    [Fact]
    public async Task Category_search_gives_each_its_default_form_and_form_search_marks_the_default_and_tag_texts_of_enabled_forms()
    {
        var (key, repair, patrol, main, spare, tag) = (Guid.NewGuid().ToString("N")[..8], Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var category = new Category(repair, key + "维修");
        category.AddForm(main, true);
        category.AddForm(spare);
        var form = new Form(main, "主表单", repair);
        form.Tags.Add(new FormTag { FormId = main, TagId = tag });
        // Patrol gets sort 1, so repair is listed first. The third form is created disabled, so
        // the form search leaves it out.
        await Rows(category, new Category(patrol, key + "巡检", sort: 1), new Tag(tag, "紧急"), form, new Form(spare, "备用表单", repair),
            new Form(Guid.NewGuid(), "停用表单", repair, false));
        var categories = (await Ok("search", new { input = new { filter = key } }, Guest, "order-category-finding"))!;
        var page = (await Ok("search", new { input = new { filter = key, maxResultCount = 1 } }, Guest, "order-category-finding"))!;
        var forms = (await Ok("search-form", new { input = new { categoryId = repair } }, Guest, "order-category-finding"))!;

        // Both categories match the key; repair's default form is main and patrol has none, which
        // joins to an empty string after the bar. maxResultCount 1 keeps the total at 2 with one
        // item. The two enabled forms are listed default first, and only main carries the tag 紧急.
        Assert.Equal((2, $"{main}|", 2, 1, 2, "TrueFalse", "紧急|"),
            ((int)categories["totalCount"]!, string.Join("|", Each<Guid?>(categories["items"], "defaultFormId")), (int)page["totalCount"]!, page["items"]!.Count(),
                (int)forms["totalCount"]!, string.Concat(Each<bool>(forms["items"], "isDefault")), string.Join("|", forms["items"]!.Select(x => string.Concat(x["tags"]!.Values<string>())))));
    }
}

public class OrderWorkflowTests(BackFillWorkflowFixture host) : OrderTestBase(host), IClassFixture<BackFillWorkflowFixture>
{
    [Fact]
    public async Task Back_filled_order_starts_fault_analysis_for_a_crucial_device_else_the_completion_audit_and_stays_started()
    {
        var (crucial, plain) = (Guid.NewGuid(), Guid.NewGuid());
        // The last Device argument differs between the crucial and the plain device, which decides
        // which workflow a back-fill starts.
        await Rows(new Device(crucial, null, crucial, "C-1", "关键泵", "泵房", true), new Device(plain, null, plain, "N-1", "普通泵", "泵房", false));
        async Task<string> BackFill(Guid device)
        {
            var order = await Host.CreateOrderAsync(new { title = "补录" + device, isSupplement = true, device = new { id = device },
                supplementRecords = new[] { new { dutyUserId = ZhangsanId, text = "修好" } } });
            // Answers "status:log types", with the log types joined in the order the order returns
            // them.
            return $"{order["status"]!.ToObject<OrderStatus>()}:" + string.Join(",", Each<OrderLogTypes>(order["orderLogs"], "type"));
        }

        // With both workflows on, a back-filled order stays at Start and logs the start of fault
        // analysis for a crucial device, or the completion audit otherwise.
        Assert.Equal(["Start:Create,Dispatch,StratFaultAnalysisWorkflow", "Start:Create,Dispatch,StartWorkOrderCompleteAuditWorkflow"],
            [await BackFill(crucial), await BackFill(plain)]);
    }

    [Fact]
    public async Task Status_statistics_count_created_doing_and_audited_orders_of_a_device_and_the_total_is_their_sum()
    {
        var deviceId = Guid.NewGuid();
        await Rows(new Device(deviceId, null, deviceId, "S-1", "统计泵", "泵房", false));
        var device = new { id = deviceId };
        async Task<JToken> Started(string title)
        {
            var order = await Host.CreateOrderAsync(new { title, device, dutyUsers = ToZhangsan });
            // Zhangsan starts processing his process, which moves the order into the in-progress
            // count.
            await Ok("processing-order", new { input = new { orderId = order["id"], processId = order["processes"]![0]!["id"] } }, Zhangsan, "order-process");
            return order;
        }
        await IdOf(new { title = "统计待处理", device, dutyUsers = ToZhangsan });
        await Started("统计处理中");
        var audited = await Started("统计待审核");
        // processType 1 on the started order is the step after which this test expects the order
        // to be counted as 已处理.
        await Ok("process", new { input = new { orderId = audited["id"], processId = audited["processes"]![0]!["id"], processType = 1 } }, Zhangsan, "order-process");
        await Ok("delete", new { id = await IdOf(new { title = "统计关闭", device, dutyUsers = ToZhangsan }) });
        await IdOf(new { title = "统计补录", device, isSupplement = true, supplementRecords = new[] { new { dutyUserId = ZhangsanId } } });
        await IdOf(new { title = "统计部门", device, dutyOrganizationUnitId = RepairUnitId });
        var rows = await Ok("order-status-statistics", new { input = new { deviceId } }, Admin, "order-statistics");

        // Six orders are made on the device but only three are counted, one in each of the first
        // three rows; the total of 3 is the sum of the four rows.
        Assert.Equal(["总计:3", "待处理:1", "处理中:1", "已处理:1", "已完成:0"], rows!.Select(x => $"{x["name"]}:{x["value"]}"));
    }
}

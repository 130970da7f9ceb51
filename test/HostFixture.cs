/*
 * Builds the web host through WorkOrderHttpApiHostModule.BuildAsync on an in-process test server,
 * backed by a fresh SQLite file for each fixture instance. It also gives tests helpers to seed
 * rows, post to the /api/app endpoints as a named user, and assert success. xUnit calls
 * InitializeAsync before the tests and DisposeAsync after them, so App and the client exist only
 * between those calls. Settings and service hooks from subclasses are applied inside the builder
 * callback, before the host is built. A caller is named by sending the user name as the bearer
 * token.
 */
using System.Net;
using System.Text;
using Jalrinix.WorkOrder;
using Jalrinix.WorkOrder.EntityFrameworkCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalrinix.WorkOrder.Tests;

/// <summary>The host as Program composes it, on a test server over a temporary SQLite file.</summary>
public class HostFixture : IAsyncLifetime
{
    /// <summary>
    /// User names sent as bearer tokens by CallAsync; in the tests Guest gets 403 on order
    /// creation, so it serves as a caller without the order permissions.
    /// </summary>
    public const string Admin = "admin", Zhangsan = "zhangsan", Lisi = "lisi", Guest = "guest";
    /// <summary>
    /// Fixed ids that the tests compare with what the host returns, so they have to match the users
    /// and organization units the host knows.
    /// </summary>
    public static readonly Guid AdminId = Guid.Parse("3a0f0000-0000-0000-0000-000000000001"),
        ZhangsanId = Guid.Parse("3a0f0000-0000-0000-0000-000000000002"),
        LisiId = Guid.Parse("3a0f0000-0000-0000-0000-000000000003"),
        HeadquartersId = Guid.Parse("3a0f0000-0000-0000-0000-0000000000a1"),
        RepairUnitId = Guid.Parse("3a0f0000-0000-0000-0000-0000000000a2");

    /// <summary>
    /// A new file name per fixture instance, so each test class gets a database of its own;
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _database = Path.Combine(Path.GetTempPath(), $"workorder-test-{Guid.NewGuid():N}.db");
    /// <summary>
    /// InitializeAsync writes the connection string into this same dictionary before handing it to
    /// the configuration.
    /// </summary>
    private readonly Dictionary<string, string?> _settings;
    public WebApplication App { get; private set; } = null!;
    private HttpClient _client = null!;

    /// <summary>
    /// Public and parameterless so xUnit can create the fixture itself; it adds no settings and no
    /// services.
    /// </summary>
    public HostFixture() : this(new Dictionary<string, string?>()) { }

    private readonly Action<IServiceCollection>? _services;

    /// <summary>With settings (e.g. workflow switches) and services added before the host is built (e.g. event handlers).</summary>
    protected HostFixture(Dictionary<string, string?> settings, Action<IServiceCollection>? services = null) =>
        (_settings, _services) = (settings, services);

    public async Task InitializeAsync()
    {
        // The in-memory collection is added after the host's default configuration sources, so
        // this connection string and the subclass settings take precedence over them.
        _settings["ConnectionStrings:Default"] = $"Data Source={_database}";
        App = await WorkOrderHttpApiHostModule.BuildAsync([], builder =>
        {
            // The test server replaces the real network listener; GetTestClient below then talks
            // to it in memory.
            builder.WebHost.UseTestServer();
            builder.Configuration.AddInMemoryCollection(_settings);
            // Runs before the container is built, which is how OrderFixture gets its RemindLog
            // registered.
            _services?.Invoke(builder.Services);
        });
        await App.StartAsync();
        _client = App.GetTestClient();
    }

    public async Task DisposeAsync()
    {
        // The host is disposed first so that it has stopped using the database file before the
        // file is deleted.
        await App.DisposeAsync();
        File.Delete(_database);
    }

    /// <summary>Runs an action on a DbContext of its own scope and saves it (rows no job writes).</summary>
    public async Task DbAsync(Func<WorkOrderDbContext, Task> action)
    {
        // A scope of its own keeps this DbContext apart from the contexts that requests use; the
        // rows are only written once SaveChangesAsync runs after the action.
        using var scope = App.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WorkOrderDbContext>();
        await action(db);
        await db.SaveChangesAsync();
    }

    public async Task<(HttpStatusCode Status, JToken? Body)> CallAsync(string? user, string service, string method, object? body = null)
    {
        // Every call is a POST, reads included; a null body is sent as an empty JSON object.
        var request = new HttpRequestMessage(HttpMethod.Post, $"/api/app/{service}/{method}")
        {
            Content = new StringContent(JsonConvert.SerializeObject(body ?? new { }), Encoding.UTF8, "application/json")
        };
        // With no user the request carries no Authorization header, which the tests expect to be
        // answered with 401.
        if (user != null) request.Headers.Add("Authorization", "Bearer " + user);
        var response = await _client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty response, such as a 204, gives a null Body instead of a parse error.
        return (response.StatusCode, string.IsNullOrEmpty(text) ? null : JToken.Parse(text));
    }

    /// <summary>Creates an order as the user and answers it as order/get returns it (with its processes).</summary>
    public async Task<JToken> CreateOrderAsync(object input, string user = Admin) =>
        (await OkAsync(user, "order", "get", new { id = (await OkAsync(user, "order", "create", new { input }))!["id"] }))!;

    /// <summary>Calls and asserts success, answering the JSON result.</summary>
    public async Task<JToken?> OkAsync(string? user, string service, string method, object? body = null)
    {
        var (status, result) = await CallAsync(user, service, method, body);
        // Both 200 and 204 count as success; on failure the message shows the route, status code
        // and body.
        Assert.True(status is HttpStatusCode.OK or HttpStatusCode.NoContent, $"{service}/{method}: {(int)status} {result}");
        return result;
    }
}

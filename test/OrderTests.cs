using System.Net;
using Xunit;
using static Jalrinix.WorkOrder.Tests.HostFixture;

namespace Jalrinix.WorkOrder.Tests;

public class OrderTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public OrderTests(HostFixture host) => _host = host;

    [Fact]
    public async Task Create_dispatches_to_each_duty_user_and_get_returns_the_whole_order()
    {
        var created = await _host.OkAsync(Admin, "order", "create", new
        {
            input = new { title = "2号泵漏水", dutyUsers = new[] { new { userId = ZhangsanId }, new { userId = LisiId } } }
        });
        var order = await _host.OkAsync(Admin, "order", "get", new { id = created!["id"] });

        Assert.StartsWith("WO", (string)order!["code"]!);
        Assert.Equal("2号泵漏水", (string)order["title"]!);
        Assert.Equal(2, order["dutyUsers"]!.Count());
        Assert.Equal(2, order["processes"]!.Count());
        Assert.NotEmpty(order["orderLogs"]!);
    }

    [Fact]
    public async Task A_call_without_a_user_is_401_and_without_the_permission_403()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.CallAsync(null, "order", "get", new { id = Guid.NewGuid() })).Status);
        Assert.Equal(HttpStatusCode.Forbidden, (await _host.CallAsync(Guest, "order", "create", new { input = new { title = "x" } })).Status);
    }
}

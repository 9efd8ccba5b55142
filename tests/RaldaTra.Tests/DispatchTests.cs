/*
 * Drives CloverDispatchEngine through repeated polls of one published order against loopback
 * TestAppliances. The tests cover four behaviours. A line is sent once, only after it is marked
 * printed, and only if the route's label lists allow it. Routes without ids each reach their own
 * appliance. Delivery is blocked when it is not authorised. A damaged duplicate-prevention record
 * stops the run. A further test checks that fetching a single order keeps its fields but redacts
 * private ones.
 */
using System.Security.Cryptography;
using System.Text;
using RaldaTra.Core;
using Xunit;

namespace RaldaTra.Tests;

public class DispatchTests : IDisposable
{
    private readonly TestSite site = new();
    private readonly TestAppliance appliance = new();
    /// <summary>
    /// Each PublishOrder bumps this value, so every publish looks like a newer modification to the
    /// next run.
    /// </summary>
    private long modified = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// One catch-all route: L1 carries only bar and passes, while L2 also carries kitchen, which is
    /// on the deny list, so it must never print.
    /// </summary>
    public DispatchTests() => site.Environment.Routes.Add(new RouteConfiguration
    {
        Id = "r1", CloverLabelId = "*", RoutingSource = "auto", AllowedLabels = ["bar"], DeniedLabels = ["kitchen"],
        Targets = [new ApplianceTarget { Host = "127.0.0.1", Port = appliance.Port }]
    });

    /// <summary>Publishes order O1 with a bar line and a line that is also labelled kitchen.</summary>
    private void PublishOrder(bool printed)
    {
        var flag = printed ? "true" : "false";
        // The $$ raw strings need doubled braces for interpolation, so single JSON braces stay
        // literal.
        site.Clover.Answers["/v3/merchants/M1/orders"] = $$"""{"elements":[{"id":"O1","title":"Table 4","modifiedTime":{{++modified}}}]}""";
        site.Clover.Answers["/v3/merchants/M1/orders/O1/line_items"] = $$"""
            {"elements":[
              {"id":"L1","name":"Lager","unitQty":"2","printed":{{flag}},"item":{"id":"I1","tags":{"elements":[{"name":"bar"}]},"categories":{"elements":[]} } },
              {"id":"L2","name":"Soup","printed":{{flag}},"item":{"id":"I2","tags":{"elements":[{"name":"bar"},{"name":"kitchen"}]},"categories":{"elements":[]} } }]}
            """;
    }

    public void Dispose() => appliance.Dispose();

    private async Task<CloverDispatchEngine> EngineAsync() =>
        new(new HttpClient(site.Clover), site.Paths, await site.TokensAsync(), new ApplianceClient(new PrinterReceiptBuilder()), new ActivityLog(site.Paths));

    [Fact]
    public async Task PrintedLineIsSentOnceAndDeniedLabelIsNot()
    {
        var engine = await EngineAsync();
        PublishOrder(printed: false);
        // The first run sees both lines unprinted and sends nothing. The second sees them printed
        // and sends the Lager line. The third republishes the same order, and the assertions below
        // show that no second ticket follows.
        var first = await engine.RunAsync(site.Environment, canDeliver: true);
        PublishOrder(printed: true);
        var second = await engine.RunAsync(site.Environment, canDeliver: true);
        PublishOrder(printed: true);
        await engine.RunAsync(site.Environment, canDeliver: true);

        Assert.Equal((1, 2, 0), (first.OrdersScanned, first.ItemsObserved, first.ItemsDelivered));
        Assert.Equal(1, second.ItemsDelivered);
        Assert.Equal(1, await appliance.CountAfterAsync(1));
        Assert.Contains("Table 4", appliance.Tickets.Single());
        Assert.Contains("2 x Lager", appliance.Tickets.Single());
        Assert.DoesNotContain("Soup", appliance.Tickets.Single());
    }

    [Fact]
    public async Task RoutesMadeWithoutAnIdEachSendToTheirOwnAppliance()
    {
        using var kitchen = new TestAppliance();
        // The tags in PublishOrder are lower case while these labels are capitalised, so the test
        // expects label matching that ignores case.
        site.Environment.Routes =
        [
            new RouteConfiguration { CloverLabelId = "Kitchen", CloverLabelName = "Kitchen", RoutingSource = "tag", Targets = [new ApplianceTarget { Host = "127.0.0.1", Port = kitchen.Port }] },
            new RouteConfiguration { CloverLabelId = "Bar", CloverLabelName = "Bar", RoutingSource = "tag", Targets = [new ApplianceTarget { Host = "127.0.0.1", Port = appliance.Port }] }
        ];
        var engine = await EngineAsync();
        PublishOrder(printed: false);
        await engine.RunAsync(site.Environment, canDeliver: true);
        PublishOrder(printed: true);
        await engine.RunAsync(site.Environment, canDeliver: true);

        Assert.Equal((1, 1), (await kitchen.CountAfterAsync(1), await appliance.CountAfterAsync(1)));
        Assert.Contains("Soup", kitchen.Tickets.Single());
        Assert.DoesNotContain("Lager", kitchen.Tickets.Single());
        Assert.Contains("2 x Lager", appliance.Tickets.Single());
    }

    [Fact]
    public async Task NothingIsSentWithoutDeliveryAuthorization()
    {
        var engine = await EngineAsync();
        PublishOrder(printed: false);
        // With canDeliver false nothing reaches the appliance or the queue, yet the state file
        // still records the line's outcome as blocked.
        await engine.RunAsync(site.Environment, canDeliver: false);
        PublishOrder(printed: true);
        var result = await engine.RunAsync(site.Environment, canDeliver: false);

        Assert.Equal((0, 0), (result.ItemsDelivered, result.QueueDepth));
        Assert.Equal(0, await appliance.CountAfterAsync(0));
        var state = await JsonFiles.ReadAsync<EnvironmentDispatchState>(site.Paths.EnvironmentStatePath("bar"));
        Assert.Equal("Delivery blocked", state!.RecentOrders.Single().Items.Single(item => item.LineItemId == "L1").Outcome);
    }

    [Fact]
    public async Task DamagedDuplicatePreventionRecordStopsPolling()
    {
        // The record file is named by the hex SHA-256 of the order id inside a folder beside the
        // state file; its orderId is deliberately different, so the engine must throw
        // InvalidDataException instead of polling on.
        var archive = site.Paths.EnvironmentStatePath("bar") + ".deduplication";
        Directory.CreateDirectory(archive);
        await File.WriteAllTextAsync(Path.Combine(archive, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("O1"))) + ".json"), """{"orderId":"another"}""");
        PublishOrder(printed: true);

        await Assert.ThrowsAsync<InvalidDataException>(async () => await (await EngineAsync()).RunAsync(site.Environment, canDeliver: true));
    }

    [Fact]
    public async Task OrderLoadedByIdKeepsItsFieldsAndRedactsPrivateOnes()
    {
        PublishOrder(printed: true);
        // The by-id answer adds a customer email and an employee name that must be redacted, while
        // the items still come from the line_items answer.
        site.Clover.Answers["/v3/merchants/M1/orders/O1"] = """{"id":"O1","title":"Table 4","customers":{"elements":[{"emailAddress":"guest@example.test"}]},"employee":{"name":"Sam"}}""";

        var engine = await EngineAsync();
        var record = await engine.FetchOrderAsync(site.Environment, "O1");

        Assert.Equal(["Lager", "Soup"], record.Items.Select(item => item.Name));
        Assert.Contains("\"title\":\"Table 4\"", record.OrderJson);
        Assert.Contains("\"customers\":\"[REDACTED]\"", record.OrderJson);
        Assert.DoesNotContain("guest@example.test", record.OrderJson);
        Assert.DoesNotContain("Sam", record.OrderJson);
        // An id that looks like a URL is refused with ArgumentException before any request is
        // made.
        await Assert.ThrowsAsync<ArgumentException>(() => engine.FetchOrderAsync(site.Environment, "https://clover/O1"));
    }
}

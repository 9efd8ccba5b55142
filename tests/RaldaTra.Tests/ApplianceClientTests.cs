/*
 * Checks ApplianceClient over real loopback sockets: the demo receipt must reach a TestAppliance
 * as one ticket with the diagnostic line, and a send to a port where nothing listens must return a
 * failed result that names the host and port.
 */
using System.Net;
using System.Net.Sockets;
using RaldaTra.Core;
using Xunit;

namespace RaldaTra.Tests;

public class ApplianceClientTests
{
    [Fact]
    public async Task DemoTicketReachesTheApplianceAndAClosedPortGivesAFailedResult()
    {
        var client = new ApplianceClient(new PrinterReceiptBuilder());
        using (var appliance = new TestAppliance())
        {
            Assert.True((await client.SendDemoReceiptAsync("127.0.0.1", appliance.Port, TimeSpan.FromSeconds(5))).Success);
            Assert.Equal(1, await appliance.CountAfterAsync(1));
            Assert.Contains("1 x Appliance diagnostic", appliance.Tickets.Single());
        }
        // Binding to port 0 lets the system choose a free port, and stopping the listener straight
        // away leaves that port closed for the send below.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var result = await client.SendReceiptAsync("127.0.0.1", port, "Table 4", [new ReceiptItem(1, "Lager")], TimeSpan.FromSeconds(5));

        Assert.False(result.Success);
        Assert.Contains($"127.0.0.1:{port}", result.Message);
    }
}

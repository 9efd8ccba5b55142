/*
 * Sends tickets to receipt appliances over raw TCP. PrinterReceiptBuilder turns a heading and its
 * items into ESC/POS bytes, and ApplianceClient opens one connection per send, writes the ticket
 * and reports success, message and latency instead of throwing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace RaldaTra.Core;

public sealed record ReceiptItem(decimal Quantity, string Name);

public sealed record ApplianceOperationResult(bool Success, string Message, long LatencyMilliseconds);

public static class ApplianceEndpoint
{
    /// <summary>
    /// Host names compare case-insensitively, so "BAR-1" and "bar-1 " on port 9100 share one key.
    /// </summary>
    public static string Key(string host, int port) => $"{host.Trim().ToLowerInvariant()}:{port}";
}

public static class RoutingSources
{
    public const string Automatic = "auto";
}

public static class DispatchDeliveryModes
{
    public const string RawTcp = "raw_tcp";
}

public sealed class PrinterReceiptBuilder
{
    /// <summary>
    /// Initialises the printer, prints the heading in double size, one "2 x Name" row per item,
    /// then feeds and cuts the paper.
    /// </summary>
    public byte[] Build(string heading, IEnumerable<ReceiptItem> items)
    {
        var bytes = new List<byte> { 0x1B, 0x40, 0x1B, 0x61, 0x01, 0x1D, 0x21, 0x11 };
        bytes.AddRange(Encoding.UTF8.GetBytes(heading + "\n"));
        bytes.AddRange([0x1D, 0x21, 0x00, 0x1B, 0x61, 0x00]);
        foreach (var item in items)
            bytes.AddRange(Encoding.UTF8.GetBytes($"{item.Quantity.ToString("0.##", CultureInfo.InvariantCulture)} x {item.Name}\n"));
        bytes.AddRange([0x1B, 0x64, 0x04, 0x1D, 0x56, 0x42, 0x00]);
        return bytes.ToArray();
    }
}

public sealed class ApplianceClient(PrinterReceiptBuilder receiptBuilder)
{
    public Task<ApplianceOperationResult> SendReceiptAsync(string host, int port, string heading, IEnumerable<ReceiptItem> items, TimeSpan timeout, CancellationToken cancellationToken = default)
        => RunAsync(host, port, receiptBuilder.Build(heading, items), timeout, $"Ticket delivered to {host}:{port}.", cancellationToken);

    public Task<ApplianceOperationResult> TestConnectionAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken = default)
        => RunAsync(host, port, [], timeout, $"Connected to {host}:{port}.", cancellationToken);

    public Task<ApplianceOperationResult> SendDemoReceiptAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken = default)
        => SendReceiptAsync(host, port, "RaldaTra test ticket", [new ReceiptItem(1, "Appliance diagnostic")], timeout, cancellationToken);

    private static async Task<ApplianceOperationResult> RunAsync(string host, int port, byte[] payload, TimeSpan timeout, string successMessage, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, timeoutSource.Token);
            if (payload.Length > 0)
            {
                var stream = client.GetStream();
                await stream.WriteAsync(payload, timeoutSource.Token);
                await stream.FlushAsync(timeoutSource.Token);
            }
            return new(true, successMessage, stopwatch.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return new(false, $"Timed out after {timeout.TotalSeconds:0} s reaching {host}:{port}.", stopwatch.ElapsedMilliseconds);
        }
        catch (Exception exception) when (exception is SocketException or IOException)
        {
            return new(false, $"Could not reach {host}:{port}: {exception.Message}", stopwatch.ElapsedMilliseconds);
        }
    }
}

/*
 * Appends timestamped lines to the service's activity log. The service writes through the level
 * methods, the engine and the desktop through WriteAsync; one gate per process keeps lines whole.
 */
namespace RaldaTra.Core;

public sealed class ActivityLog(LocalPaths paths)
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public async Task WriteAsync(string message, CancellationToken cancellationToken = default)
    {
        await Gate.WaitAsync(cancellationToken);
        try { await File.AppendAllTextAsync(paths.ActivityLogPath, Line("INFO", message), cancellationToken); }
        finally { Gate.Release(); }
    }

    public void WriteInformation(string message) => Write("INFO", message);
    public void WriteWarning(string message) => Write("WARN", message);
    public void WriteError(string message) => Write("ERROR", message);

    /// <summary>
    /// Records the counts of a cycle that failed or reported more than one event in a group.
    /// </summary>
    public void UpsertStartupDiagnostic(string label, DispatchCycleResult result, bool failure)
        => Write(failure ? "WARN" : "INFO", $"Diagnostic for {label}: {result}");

    private void Write(string level, string message)
    {
        Gate.Wait();
        try { File.AppendAllText(paths.ActivityLogPath, Line(level, message)); }
        finally { Gate.Release(); }
    }

    private static string Line(string level, string message) => $"{DateTimeOffset.UtcNow:O} {level} {message}{Environment.NewLine}";
}

/*
 * Holds the API base addresses and derives each environment's poll interval and order lookback
 * window. Sandbox hosts get a lower interval floor than production, and more enabled environments
 * raise the floor for all of them.
 */
namespace RaldaTra.Core;

public static class CloverApiEnvironments
{
    public const string ProductionUrl = "https://api.clover.com";
    public const string SandboxUrl = "https://apisandbox.dev.clover.com";

    /// <summary>
    /// A relative or unparsable address returns false, so it gets the production floor.
    /// </summary>
    public static bool IsSandbox(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Host.Contains("sandbox", StringComparison.OrdinalIgnoreCase);
}

public static class CloverPollingPolicy
{
    public const int MinimumLookbackMinutes = 5;
    public const int MaximumLookbackMinutes = 10080;
    public const int DefaultLookbackMinutes = 120;

    public static int EffectivePollIntervalSeconds(EnvironmentConfiguration environment, int enabledEnvironmentCount)
    {
        var requested = Math.Clamp(environment.PollingIntervalSeconds, 5, 300);
        var protectedFloor = CloverApiEnvironments.IsSandbox(environment.CloverBaseUrl) ? 10 : 30;
        // Sandbox, 5 s requested, three enabled environments: max(5, 10, 15) gives 15 s.
        // Production, 20 s requested, one environment: the 30 s floor wins.
        return Math.Max(requested, Math.Max(protectedFloor, Math.Max(5, enabledEnvironmentCount * 5)));
    }

    public static long EarliestModifiedTime(EnvironmentConfiguration environment, long cursor, DateTimeOffset now)
    {
        var lookback = Math.Clamp(environment.OrderLookbackMinutes <= 0 ? DefaultLookbackMinutes : environment.OrderLookbackMinutes, MinimumLookbackMinutes, MaximumLookbackMinutes);
        var floor = now.AddMinutes(-lookback).ToUnixTimeMilliseconds();
        // Re-reads from five minutes (300,000 ms) before the cursor, but never earlier than the
        // lookback allows. With 120 minutes of lookback and a cursor 10 minutes old, reading
        // starts 15 minutes back.
        return cursor <= 0 ? floor : Math.Max(floor, cursor - 300_000);
    }
}

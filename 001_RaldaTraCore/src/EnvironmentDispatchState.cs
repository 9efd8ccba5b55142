/*
 * Mutable data holders for one environment's dispatch progress: a scan-complete flag and
 * modified-time watermark, string-keyed maps of printed, processed and delivered items, a delivery
 * queue, and a list of recently observed orders with their items. The classes carry no logic of
 * their own. Every collection starts empty and every string starts non-null, so callers can add to
 * them or read them without null checks.
 */
namespace RaldaTra.Core;

public sealed class EnvironmentDispatchState
{
    public bool InitialScanComplete { get; set; }

    public long LastOrderModifiedTime { get; set; }

    public DateTimeOffset? LastSuccessfulPollUtc { get; set; }

    /// <summary>
    /// Only the outer dictionary gets its ordinal, case-sensitive comparer here; the inner
    /// dictionaries and sets use whatever comparer the code that adds them supplies.
    /// </summary>
    public Dictionary<string, Dictionary<string, HashSet<string>>> DeliveredItemsByEndpoint { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, bool> PrintedMemory { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, long> ProcessedOrderModifiedTimes { get; set; } = new(StringComparer.Ordinal);
    public List<DeliveryQueueEntry> Queue { get; set; } = new();
    public List<RecentOrderRecord> RecentOrders { get; set; } = new();
}

public sealed class RecentOrderRecord
{
    public DateTimeOffset ModifiedAtUtc { get; set; }
    public DateTimeOffset ObservedAtUtc { get; set; }
    public string OrderJson { get; set; } = "";
    public string EnvironmentId { get; set; } = "";
    public string EnvironmentName { get; set; } = "";
    public string OrderId { get; set; } = "";
    public string Heading { get; set; } = "";
    /// <summary>
    /// Starts as "Observed" until other code sets a different outcome.
    /// </summary>
    public string Outcome { get; set; } = "Observed";
    public List<RecentOrderItem> Items { get; set; } = new();
}

public sealed class RecentOrderItem
{
    public string LineItemId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to one; decimal lets fractional quantities be kept exactly.
    /// </summary>
    public decimal Quantity { get; set; } = 1m;
    public bool RoutingMetadataAvailable { get; set; }
    public bool Printed { get; set; }
    public List<string> Modifiers { get; set; } = new();
    public List<string> RoutingValues { get; set; } = new();
    public List<string> RouteNames { get; set; } = new();
    public List<string> RouteIds { get; set; } = new();
    /// <summary>
    /// The item's own outcome, separate from the order-level Outcome, with the same "Observed"
    /// default.
    /// </summary>
    public string Outcome { get; set; } = "Observed";
}

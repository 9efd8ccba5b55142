/*
 * Polls one Clover environment for orders newer than a stored cursor, reads their line items, and
 * adds inventory tags and categories when routes need them. It then queues each line that has
 * newly become printed into one ticket per matching route, and sends due tickets to receipt
 * appliances with backoff. RunAsync is the main cycle: it loads the per-environment state file,
 * drains the queue, polls, saves, drains again and saves, so every step works on one shared state
 * object. Per-order, per-endpoint delivery sets let sends bundle tickets across routes without
 * repeating a line at one appliance. FetchOrderAsync and RefreshHistoricalRouting build or refresh
 * history records without reading or writing that state.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RaldaTra.Core;

/// <summary>
/// Polls a configured Clover environment and records each order line exactly once.
///
/// A Clover `modified_time` versions the whole order. A paid kitchen ticket can be updated after an
/// environment finishes its initial scan, and the additional, newly consumable lines must not be
/// silently snapshotted merely because their order is already known. The initial scan still marks
/// existing lines as printed without recall. Afterward, every line first passes through a bounded,
/// restart-safe print ledger; new lines alone are then matched against that environment’s routes.
///
/// Routes can also be changed while a receipt is waiting, but an already observed receipt now
/// recomputes the option-match decision instead of recalling its unchanged line item.
/// </summary>
public sealed class CloverDispatchEngine
{
    private readonly HttpClient http;
    private readonly LocalPaths paths;
    /// <summary>
    /// Supplies Clover bearer tokens; a forced refresh is requested only after an HTTP 401
    /// response.
    /// </summary>
    private readonly CloverAccessTokenProvider tokenProvider;
    private readonly ApplianceClient appliance;
    private readonly ActivityLog activityLog;
    /// <summary>
    /// Page size for order listing and also the cap on how many due queue entries one drain pass
    /// handles; with the 50-page limit in GetOrdersAsync, one poll reads at most 5,000 orders.
    /// </summary>
    private const int PageSize = 100;

    public CloverDispatchEngine(
        HttpClient httpClient,
        LocalPaths paths,
        CloverAccessTokenProvider tokenProvider,
        ApplianceClient applianceClient,
        ActivityLog activityLog)
    {
        http = httpClient;
        this.paths = paths;
        this.tokenProvider = tokenProvider;
        appliance = applianceClient;
        this.activityLog = activityLog;
    }

    /// <summary>
    /// Recomputes route matches for a stored history record from its saved order JSON, using the
    /// environment's current routes. Every item's routing fields are cleared first. If the JSON is
    /// missing, malformed or has no lineItems.elements array, items end up with no routes and
    /// RoutingMetadataAvailable false. Nothing is fetched from Clover, so only routing values
    /// already present in the saved JSON can match.
    /// </summary>
    public static void RefreshHistoricalRouting(
        EnvironmentConfiguration environment,
        RecentOrderRecord record)
    {
        foreach (RecentOrderItem item in record.Items)
        {
            item.RouteIds.Clear();
            item.RouteNames.Clear();
            item.RoutingValues.Clear();
            item.RoutingMetadataAvailable = false;
        }
        if (string.IsNullOrWhiteSpace(record.OrderJson)) return;

        // A parse failure is swallowed, which leaves the cleared fields in place.
        try
        {
            using JsonDocument document = JsonDocument.Parse(record.OrderJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("lineItems", out JsonElement lineItems) ||
                lineItems.ValueKind != JsonValueKind.Object ||
                !lineItems.TryGetProperty("elements", out JsonElement elements) ||
                elements.ValueKind != JsonValueKind.Array)
                return;

            foreach (RecentOrderItem item in record.Items)
            {
                // Each history item is paired with the saved line that has the same id. When none
                // is found, the default element has kind Undefined, so the item gets no routes and
                // is flagged as lacking metadata.
                JsonElement lineItem = elements.EnumerateArray().FirstOrDefault(line =>
                    line.ValueKind == JsonValueKind.Object &&
                    ReadString(line, "id") == item.LineItemId);
                List<RouteConfiguration> routes = lineItem.ValueKind == JsonValueKind.Object
                    ? FindRoutes(environment, lineItem)
                    : [];
                item.RoutingMetadataAvailable = lineItem.ValueKind == JsonValueKind.Object;
                item.RoutingValues = lineItem.ValueKind == JsonValueKind.Object
                    ? GetRoutingValues(lineItem)
                    : [];
                item.RouteIds = routes.Select(route => route.Id).ToList();
                item.RouteNames = routes.Select(route => route.DisplayLabel).ToList();
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Loads one order and its line items on demand and turns them into a history record, without
    /// touching the persisted dispatch state or queue.
    /// </summary>
    public async Task<RecentOrderRecord> FetchOrderAsync(
        EnvironmentConfiguration environment,
        string orderId,
        CancellationToken cancellationToken = default)
    {
        // The id must be 1 to 128 letters, digits, hyphens or underscores, so pasted text
        // containing ':' or '/' is rejected before any request is built.
        if (string.IsNullOrWhiteSpace(orderId) || orderId.Length > 128 ||
            orderId.Any(character => !char.IsLetterOrDigit(character) && character != '-' && character != '_'))
            throw new ArgumentException("Enter a valid Clover order ID (not a URL).", nameof(orderId));
        JsonElement order = await GetJsonAsync(
            environment,
            $"/v3/merchants/{Uri.EscapeDataString(environment.CloverMerchantId)}/orders/{Uri.EscapeDataString(orderId)}",
            cancellationToken);
        // The returned id must equal the requested one exactly, so a response describing some
        // other object is refused.
        if (order.ValueKind != JsonValueKind.Object || ReadString(order, "id") != orderId)
            throw new InvalidDataException("Clover did not return the requested order.");
        List<JsonElement> lineItems = await GetLineItemsAsync(environment, orderId, cancellationToken);
        // A fresh inventory cache is used because this call runs outside any poll cycle.
        lineItems = await ResolveRoutingMetadataAsync(
            environment,
            lineItems,
            new Dictionary<string, JsonElement>(StringComparer.Ordinal),
            cancellationToken);
        RecentOrderRecord record = CreateHistoryOrder(
            environment,
            order,
            lineItems,
            ReadInt64(order, "modifiedTime", "createdTime"));
        // Replaces the export CreateHistoryOrder stored, building it again from the same order and
        // lines with the last argument false instead of true.
        record.OrderJson = OrderDiagnosticExport.Create(order, lineItems, false);
        return record;
    }

    /// <summary>
    /// Runs one poll-and-deliver cycle for an environment and returns its counts. With canDeliver
    /// false, orders are still polled and lines remembered, but nothing is queued or sent, and such
    /// lines show Delivery blocked.
    /// </summary>
    public async Task<DispatchCycleResult> RunAsync(
        EnvironmentConfiguration environment,
        bool canDeliver,
        CancellationToken cancellationToken = default)
    {
        // Fail closed before mutating persisted dispatch state when OAuth has expired and the
        // user must re-authorize.
        await tokenProvider.GetAccessTokenAsync(environment, false, cancellationToken);
        // State lives in one JSON file per environment, and a missing file yields a new default
        // state.
        string statePath = paths.EnvironmentStatePath(environment.Id);
        EnvironmentDispatchState state = await JsonFiles.ReadAsync<EnvironmentDispatchState>(
            statePath,
            cancellationToken) ?? new EnvironmentDispatchState();
        DispatchDeduplicationArchive deduplication = new(statePath);
        // Every line already waiting in the queue is forced into PrintedMemory, so a poll in this
        // cycle cannot queue it a second time even if PrintedMemory held no entry for it.
        foreach (var entry in state.Queue)
        {
            foreach (string lineItemId in entry.GetLineItemIds())
                state.PrintedMemory[entry.OrderId + ":" + lineItemId] = true;
        }
        // Already queued work is sent before polling, so a backlog goes out even when the Clover
        // poll below throws.
        int delivered = canDeliver ? await DrainQueueAsync(environment, state, cancellationToken) : 0;

        // Orders come back deduplicated by id and sorted by ascending modified time.
        List<JsonElement> orders = await GetOrdersAsync(environment, state.LastOrderModifiedTime, cancellationToken);
        int queued = 0;
        // Distinct order:line keys queued in this cycle, so a line matched by several routes adds
        // one to queued.
        HashSet<string> queuedItemKeys = new(StringComparer.Ordinal);
        int observed = 0;
        Dictionary<string, JsonElement> inventoryItems = new(StringComparer.Ordinal);
        // The cursor starts at the stored value, is raised per order and is saved only near the
        // end of the cycle. An exception thrown in the polling loop therefore leaves the stored
        // cursor and memory unchanged for the next cycle.
        long maximumModifiedTime = state.LastOrderModifiedTime;

        foreach (JsonElement order in orders)
        {
            long modifiedTime = ReadInt64(order, "modifiedTime", "createdTime");
            maximumModifiedTime = Math.Max(maximumModifiedTime, modifiedTime);
            string? orderId = ReadString(order, "id");
            if (string.IsNullOrWhiteSpace(orderId)) continue;

            // For an order missing from the in-memory map, the deduplication archive is asked to
            // restore its saved progress into state before the skip check below reads that map.
            if (!state.ProcessedOrderModifiedTimes.ContainsKey(orderId))
                await deduplication.RestoreAsync(orderId, state, cancellationToken);

            // After the initial scan, an order is reprocessed only when its modified time is newer
            // than the last version processed. During the initial scan every returned order is
            // processed so that all its lines get snapshotted.
            if (state.InitialScanComplete &&
                state.ProcessedOrderModifiedTimes.TryGetValue(orderId, out long observedModifiedTime) &&
                observedModifiedTime >= modifiedTime)
                continue;

            List<JsonElement> lineItems = await GetLineItemsAsync(environment, orderId, cancellationToken);
            // `item.tags` / `item.categories` are not embedded in Clover Orders line-item responses.
            // Resolve the inventory item so route labels can match.
            lineItems = await ResolveRoutingMetadataAsync(environment, lineItems, inventoryItems, cancellationToken);
            // The history record is built from the enriched lines, so its routing values and
            // routes include the inventory tags and categories.
            RecentOrderRecord historyOrder = CreateHistoryOrder(environment, order, lineItems, modifiedTime);
            // One entry per route collects all of this order's newly printed lines for that route,
            // so a route gets one combined ticket per order per pass.
            Dictionary<string, DeliveryQueueEntry> pendingByRoute = new(StringComparer.Ordinal);

            foreach (JsonElement lineItem in lineItems)
            {
                string? lineItemId = ReadString(lineItem, "id");
                if (string.IsNullOrWhiteSpace(lineItemId)) continue;

                observed++;
                // PrintedMemory is keyed by order id and line id joined with a colon, e.g.
                // "O1:L7", and records whether the line was already seen as printed.
                string durableKey = orderId + ":" + lineItemId;
                bool printedFlag = IsPrinted(lineItem);
                state.PrintedMemory.TryGetValue(durableKey, out bool localPrintedMemory);
                // CreateHistoryOrder keeps every line with a non-blank id, the same filter as
                // above, so this lookup finds an item.
                RecentOrderItem historyItem = historyOrder.Items.First(item => item.LineItemId == lineItemId);

                // First cycle for this environment: lines are only remembered, never routed, so
                // tickets fired before monitoring began are not sent.
                if (!state.InitialScanComplete)
                {
                    state.PrintedMemory[durableKey] = localPrintedMemory || printedFlag;
                    historyItem.Outcome = printedFlag ? "Previously printed" : "Observed";
                    continue;
                }

                // A line is routed only on the change from not remembered as printed to printed.
                // Example: a line first seen unprinted is stored as false; when a later order
                // version reports it printed, it is routed once and stored as true below.
                if (printedFlag && !localPrintedMemory)
                {
                    List<RouteConfiguration> routes = FindRoutes(environment, lineItem);
                    if (routes.Count == 0)
                    {
                        historyItem.Outcome = "No matching route";
                    }
                    else if (!canDeliver)
                    {
                        historyItem.Outcome = "Delivery blocked";
                    }
                    else
                    {
                        // A line matching several routes is added to each route's entry.
                        foreach (RouteConfiguration route in routes)
                        {
                            // Skips a route that already has a queued entry holding this line for
                            // this order, such as one left from an earlier cycle.
                            if (state.Queue.Any(entry =>
                                entry.OrderId == orderId &&
                                entry.RouteId == route.Id &&
                                entry.GetLineItemIds().Contains(lineItemId, StringComparer.Ordinal)))
                                continue;
                            if (!pendingByRoute.TryGetValue(route.Id, out DeliveryQueueEntry? entry))
                            {
                                entry = CreateQueueEntry(order, route);
                                pendingByRoute.Add(route.Id, entry);
                            }
                            AddLineItem(entry, lineItem);
                            if (queuedItemKeys.Add(durableKey)) queued++;
                        }
                        historyItem.Outcome = "Queued";
                    }
                }

                // Memory is written whatever the outcome above, including no route or delivery
                // blocked, so a later version of the order does not route this line again.
                state.PrintedMemory[durableKey] = localPrintedMemory || printedFlag;
            }
            // Entries are appended only after every line of the order has been grouped.
            state.Queue.AddRange(pendingByRoute.Values);
            historyOrder.Outcome = SummarizeOutcome(historyOrder.Items);
            // Replaces any earlier history record for the same order, so the record shows this
            // pass's outcomes.
            UpsertRecentOrder(state, historyOrder);
            // The version stored here drives the skip check above on later polls.
            state.ProcessedOrderModifiedTimes[orderId] = modifiedTime;
        }

        // The initial scan completes after one full pass, however many orders it returned,
        // including none.
        if (!state.InitialScanComplete)
        {
            state.InitialScanComplete = true;
            await activityLog.WriteAsync(
                $"{environment.DisplayName}: initial Clover scan snapshotted {observed} line item(s) without delivery.",
                cancellationToken);
        }

        state.LastOrderModifiedTime = maximumModifiedTime;
        state.LastSuccessfulPollUtc = DateTimeOffset.UtcNow;

        // The state is saved after trimming and the deduplication archive then handles evicted
        // orders. It is saved again so both results are on disk before the second delivery pass.
        TrimState(state);
        await JsonFiles.WriteAtomicAsync(statePath, state, cancellationToken);
        await deduplication.ArchiveEvictedOrdersAsync(state, cancellationToken);
        await JsonFiles.WriteAtomicAsync(statePath, state, cancellationToken);

        // A second drain sends the entries queued by this poll without waiting for the next cycle.
        if (canDeliver && state.Queue.Count > 0)
            delivered += await DrainQueueAsync(environment, state, cancellationToken);

        TrimState(state);
        await JsonFiles.WriteAtomicAsync(statePath, state, cancellationToken);

        // Passes orders fetched, lines observed, distinct lines queued, line items delivered
        // across both drains, and the remaining queue length.
        return new DispatchCycleResult(orders.Count, observed, queued, delivered, state.Queue.Count);
    }

    /// <summary>
    /// Pages through orders whose modifiedTime is strictly greater than a lower bound from
    /// CloverPollingPolicy, ordered by ascending modified time. Paging stops on a short page or
    /// after 50 pages.
    /// </summary>
    private async Task<List<JsonElement>> GetOrdersAsync(
        EnvironmentConfiguration environment,
        long cursor,
        CancellationToken cancellationToken)
    {
        var orders = new List<JsonElement>();
        int offset = 0;
        long from = CloverPollingPolicy.EarliestModifiedTime(environment, cursor, DateTimeOffset.UtcNow);
        // page counts from 0, so the check page >= 49 breaks after the fiftieth page.
        for (int page = 0;; page++)
        {
            string filter = "&filter=" + Uri.EscapeDataString($"modifiedTime>{from}");
            string path = $"/v3/merchants/{Uri.EscapeDataString(environment.CloverMerchantId)}/orders" +
                          $"?limit={PageSize}&offset={offset}&orderBy=modifiedTime%20ASC{filter}";
            var elements = await GetElementsAsync(environment, path, cancellationToken);
            orders.AddRange(elements);
            if (elements.Count < PageSize || page >= 49)
                break;
            offset += PageSize;
        }

        // Offset paging over a changing list can return an order twice, so grouping by id keeps
        // only its newest version. An order without an id gets a random key, which keeps it
        // separate, and RunAsync then skips it.
        return orders
            .GroupBy(
                order => ReadString(order, "id") ?? Guid.NewGuid().ToString("N"),
                StringComparer.Ordinal)
            .Select(group => group
                .OrderByDescending(order => ReadInt64(order, "modifiedTime", "createdTime"))
                .First())
            .OrderBy(order => ReadInt64(order, "modifiedTime", "createdTime"))
            .ToList();
    }

    private async Task<List<JsonElement>> GetLineItemsAsync(
        EnvironmentConfiguration environment,
        string orderId,
        CancellationToken cancellationToken)
    {
        // Tags, categories and modifications are expanded in one request, and only the first 1000
        // line items of an order are requested.
        const string expands = "&expand=item.tags&expand=item.categories&expand=modifications";
        string path = $"/v3/merchants/{Uri.EscapeDataString(environment.CloverMerchantId)}/orders/{Uri.EscapeDataString(orderId)}/line_items" +
                      $"?limit=1000{expands}";
        return await GetElementsAsync(environment, path, cancellationToken);
    }

    private async Task<List<JsonElement>> ResolveRoutingMetadataAsync(
        EnvironmentConfiguration environment,
        List<JsonElement> lineItems,
        Dictionary<string, JsonElement> inventoryItems,
        CancellationToken cancellationToken)
    {
        // Enrichment is needed only when some enabled route matches on labels. With only 'all'
        // routes the lines are returned unchanged and no inventory calls are made.
        if (!environment.Routes.Any(route =>
                route.Enabled && route.EffectiveRoutingSource != "all"))
            return lineItems;

        var resolved = new List<JsonElement>(lineItems.Count);
        foreach (JsonElement lineItem in lineItems)
        {
            // A line is left as is when it has no item object or item id, or when tags and
            // categories both arrived expanded as objects holding an elements array.
            if (!lineItem.TryGetProperty("item", out JsonElement item) ||
                item.ValueKind != JsonValueKind.Object ||
                string.IsNullOrWhiteSpace(ReadString(item, "id")) ||
                (HasExpandedCollection(item, "tags") && HasExpandedCollection(item, "categories")))
            {
                resolved.Add(lineItem);
                continue;
            }

            string itemId = ReadString(item, "id")!;
            // The cache is keyed by inventory item id and supplied by the caller, so an item that
            // appears on several lines or orders is fetched once per cache.
            if (!inventoryItems.TryGetValue(itemId, out JsonElement inventoryItem))
            {
                string inventoryPath =
                    $"/v3/merchants/{Uri.EscapeDataString(environment.CloverMerchantId)}/items/{Uri.EscapeDataString(itemId)}?expand=tags&expand=categories";
                inventoryItem = await GetJsonAsync(environment, inventoryPath, cancellationToken);
                // A non-object or mismatched response throws, which aborts the whole cycle before
                // its poll state is saved, so the order is read again next time.
                if (inventoryItem.ValueKind != JsonValueKind.Object || ReadString(inventoryItem, "id") != itemId)
                    throw new InvalidDataException("Clover did not return the requested inventory item. Polling will retry before consuming new items.");
                // Cache only complete responses. An incomplete response remains retryable without
                // sending a receipt that could miss a newly changed configured route label.
                inventoryItems.Add(itemId, inventoryItem);
            }

            // The line is rebuilt as a mutable JSON tree so the inventory's tags and categories
            // can overwrite the item's own fields. A collection missing from the inventory
            // response leaves the line's value in place.
            JsonObject enrichedLine = JsonNode.Parse(lineItem.GetRawText())!.AsObject();
            JsonObject enrichedItem = enrichedLine["item"]!.AsObject();
            foreach (string collection in new[] { "tags", "categories" })
            {
                if (inventoryItem.TryGetProperty(collection, out JsonElement element))
                    enrichedItem[collection] = JsonNode.Parse(element.GetRawText());
            }
            // Serializing back gives a standalone element that the rest of the code reads like any
            // other line.
            resolved.Add(JsonSerializer.SerializeToElement(enrichedLine));
        }

        return resolved;
    }

    /// <summary>
    /// True only for the expanded shape, an object holding an elements array. Any other shape, such
    /// as a missing property or a bare array, counts as not expanded.
    /// </summary>
    private static bool HasExpandedCollection(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement collection) &&
               collection.ValueKind == JsonValueKind.Object &&
               collection.TryGetProperty("elements", out JsonElement elements) &&
               elements.ValueKind == JsonValueKind.Array;
    }

    /// <summary>
    /// Returns clones of the items in the elements array. A response without an elements array
    /// yields an empty list, not an error.
    /// </summary>
    private async Task<List<JsonElement>> GetElementsAsync(
        EnvironmentConfiguration environment,
        string path,
        CancellationToken cancellationToken)
    {
        JsonElement document = await GetJsonAsync(environment, path, cancellationToken);
        if (!document.TryGetProperty("elements", out JsonElement elements) ||
            elements.ValueKind != JsonValueKind.Array)
            return new List<JsonElement>();
        return elements.EnumerateArray().Select(element => element.Clone()).ToList();
    }

    /// <summary>
    /// Sends an authenticated GET and returns the parsed root element. A 401 is retried once with a
    /// forced token refresh, and only when the provider reports a refreshable OAuth grant.
    /// </summary>
    private async Task<JsonElement> GetJsonAsync(
        EnvironmentConfiguration environment,
        string path,
        CancellationToken cancellationToken)
    {
        // Each path starts with '/', so it replaces any path on the base URL and only the scheme,
        // host and port of CloverBaseUrl are used.
        Uri uri = new(new Uri(environment.CloverBaseUrl.TrimEnd('/')), path);
        string body;
        string token = await tokenProvider.GetAccessTokenAsync(
            environment,
            false,
            cancellationToken);
        using HttpResponseMessage first = await SendCloverRequestAsync(
            uri,
            token,
            cancellationToken);
        bool canRefreshAfterUnauthorized = first.StatusCode == HttpStatusCode.Unauthorized &&
            await tokenProvider.HasRefreshableOAuthAsync(environment, cancellationToken);
        using HttpResponseMessage response = canRefreshAfterUnauthorized
            ? await SendCloverRequestAsync(
                uri,
                token = await tokenProvider.GetAccessTokenAsync(
                    environment,
                    true,
                    cancellationToken),
                cancellationToken)
            : first;
        // Error bodies go through the sanitizer together with the token that was sent; success
        // bodies are read as is.
        body = response.IsSuccessStatusCode
            ? await response.Content.ReadAsStringAsync(cancellationToken)
            : await CloverHttpDiagnostics.ReadSanitizedBodyAsync(
                response.Content,
                cancellationToken,
                token);
        // Rate limiting becomes a typed exception carrying a wait clamped to 15 to 900 seconds. A
        // Retry-After delta is used directly, a Retry-After date becomes a delay from now, and
        // with no header the wait is 60 seconds. Example: a Retry-After of 5 seconds becomes 15.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new CloverRateLimitException(
                "Clover is rate limiting requests (HTTP 429). Polling will retry later.",
                TimeSpan.FromSeconds(Math.Clamp(
                    (response.Headers.RetryAfter?.Delta ??
                        ((response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow) ?? TimeSpan.FromSeconds(60))).TotalSeconds,
                    15,
                    900)),
                body);
        if (!response.IsSuccessStatusCode)
        {
            throw new CloverApiException(
                $"Clover returned HTTP {(int)response.StatusCode} ({response.ReasonPhrase}). Response body: {body}",
                response.StatusCode,
                response.ReasonPhrase ?? "",
                body);
        }
        using JsonDocument document = JsonDocument.Parse(body);
        // The root is cloned because the document is disposed on return.
        return document.RootElement.Clone();
    }

    private async Task<HttpResponseMessage> SendCloverRequestAsync(
        Uri uri,
        string token,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        // Clover rejects surrounding whitespace in pasted tokens as invalid API authentication.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        request.Headers.UserAgent.ParseAdd("RaldaTra/" + VersionInfo.Current);
        // Only the headers are awaited here; the caller reads the body.
        return await http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
    }

    /// <summary>
    /// Sends due queue entries in queue order, at most PageSize per call, and returns how many
    /// distinct line items were delivered. State is saved after each entry, so progress survives a
    /// stop in the middle of a batch.
    /// </summary>
    private async Task<int> DrainQueueAsync(
        EnvironmentConfiguration environment,
        EnvironmentDispatchState state,
        CancellationToken cancellationToken)
    {
        int deliveredLineItems = 0;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        HashSet<string> countedItems = new(StringComparer.Ordinal);
        // The loop works on a snapshot, so entries can be removed from state.Queue inside it.
        List<DeliveryQueueEntry> pending = state.Queue
            .Where(item => item.NextAttemptUtc is null || item.NextAttemptUtc <= now)
            .Take(PageSize)
            .ToList();

        foreach (DeliveryQueueEntry entry in pending)
        {
            RouteConfiguration? route = environment.Routes.FirstOrDefault(item =>
                item.Enabled && item.Id == entry.RouteId);
            // A ticket whose route was deleted or disabled is dropped, not sent.
            if (route is null)
            {
                state.Queue.Remove(entry);
                SetTicketHistoryOutcome(state, entry, "Route removed");
                await JsonFiles.WriteAtomicAsync(paths.EnvironmentStatePath(environment.Id), state, cancellationToken);
                continue;
            }

            // Revalidation runs for entries in the older format and for entries whose route
            // criteria changed after queuing. A change is found by comparing the stored
            // fingerprint with one computed from the current route.
            if (!HasCompleteLineItemReceipts(entry) ||
                entry.RoutingFingerprint != RoutingFingerprint(route))
            {
                // Queued receipts can outlive a route edit. Recompute the option match against the
                // already-consumed order while polling remains responsible for no longer recalling any
                // observed line again under the new route criteria.
                List<JsonElement> lineItems = await GetLineItemsAsync(
                    environment,
                    entry.OrderId,
                    cancellationToken);
                lineItems = await ResolveRoutingMetadataAsync(
                    environment,
                    lineItems,
                    new Dictionary<string, JsonElement>(StringComparer.Ordinal),
                    cancellationToken);
                HashSet<string> pendingIds = entry.GetLineItemIds().ToHashSet(StringComparer.Ordinal);
                List<string> originalIds = pendingIds.ToList();
                // If Clover no longer lists any pending line, the entry is kept and the exception
                // aborts this drain and the cycle.
                if (pendingIds.Any(id => lineItems.All(item => ReadString(item, "id") != id)))
                    throw new InvalidDataException(
                        "A pending receipt could not be checked against Clover. Delivery was retained for retry, not sent without routing validation.");
                // The entry is rebuilt from current Clover data and keeps only pending lines that
                // still match the route. Lines that no longer match leave the ticket, and their
                // history shows No matching route.
                entry.Items.Clear();
                entry.LineItemReceipts.Clear();
                entry.LineItemIds.Clear();
                entry.LineItemId = "";
                foreach (JsonElement item in lineItems.Where(item =>
                             pendingIds.Contains(ReadString(item, "id") ?? "") &&
                             RouteMatches(route, item)))
                    AddLineItem(entry, item);
                foreach (string id in originalIds.Except(entry.LineItemIds, StringComparer.Ordinal))
                    SetHistoryOutcome(state, entry.OrderId, id, "No matching route");
                // Version 2 plus a fresh fingerprint mark the entry as validated, so it is not
                // revalidated on later passes unless the route criteria change again.
                entry.RoutingValidationVersion = 2;
                entry.RoutingFingerprint = RoutingFingerprint(route);
                // An entry left with no lines is removed, and the state is saved either way before
                // any send.
                if (entry.LineItemIds.Count == 0)
                    state.Queue.Remove(entry);
                await JsonFiles.WriteAtomicAsync(paths.EnvironmentStatePath(environment.Id), state, cancellationToken);
                if (entry.LineItemIds.Count == 0)
                    continue;
            }

            bool delivered = await SendToRouteAsync(
                environment,
                state,
                route,
                entry,
                cancellationToken);
            // Attempts count every send, successful or not, and feed the backoff below.
            entry.Attempts++;
            entry.LastAttemptUtc = DateTimeOffset.UtcNow;

            if (delivered)
            {
                // The entry leaves the queue before the history update, so SetTicketHistoryOutcome
                // does not treat it as still pending.
                state.Queue.Remove(entry);
                // countedItems dedupes across entries in this pass, so a line delivered by two
                // routes' tickets counts once.
                deliveredLineItems += entry.GetLineItemIds().Count(id => countedItems.Add(entry.OrderId + ":" + id));
                SetTicketHistoryOutcome(state, entry, "Delivered");
            }
            else
            {
                // The backoff doubles per attempt and caps at 300 seconds: 1 attempt waits 4
                // seconds, 3 wait 16, 7 wait 256, and 8 or more wait 300.
                double delaySeconds = Math.Min(300, Math.Pow(2, Math.Min(entry.Attempts, 8)) * 2);
                entry.NextAttemptUtc = DateTimeOffset.UtcNow.AddSeconds(delaySeconds);
                entry.LastError = "All configured appliance targets were unavailable.";
                SetTicketHistoryOutcome(state, entry, "Waiting for appliance");
            }

            await JsonFiles.WriteAtomicAsync(paths.EnvironmentStatePath(environment.Id), state, cancellationToken);
            // An optional pause of at most 60 seconds spaces out sends between entries.
            if (environment.SendDelaySeconds > 0)
                await Task.Delay(
                    TimeSpan.FromSeconds(Math.Clamp(environment.SendDelaySeconds, 0, 60)),
                    cancellationToken);
        }

        return deliveredLineItems;
    }

    /// <summary>
    /// Delivers one entry to its route's targets and returns whether the route counts as served.
    /// </summary>
    private async Task<bool> SendToRouteAsync(
        EnvironmentConfiguration environment,
        EnvironmentDispatchState state,
        RouteConfiguration route,
        DeliveryQueueEntry entry,
        CancellationToken cancellationToken)
    {
        // Older entries tracked delivery by target id only. Their progress is copied once into the
        // per-endpoint map, marking every line of the entry as delivered at the host and port of
        // each target listed in DeliveredTargetIds.
        if (!entry.LegacyTargetProgressMigrated)
        {
            // Carry over progress for targets that already received this ticket.
            if (!state.DeliveredItemsByEndpoint.TryGetValue(entry.OrderId, out var endpointDeliveries))
                state.DeliveredItemsByEndpoint[entry.OrderId] = endpointDeliveries = new(StringComparer.Ordinal);
            foreach (var target in route.Targets.Where(target =>
                         entry.DeliveredTargetIds.Contains(target.Id)))
            {
                string endpoint = ApplianceEndpoint.Key(target.Host, target.Port);
                if (!endpointDeliveries.TryGetValue(endpoint, out var matchedLineItems))
                    endpointDeliveries[endpoint] = matchedLineItems = new(StringComparer.Ordinal);
                matchedLineItems.UnionWith(entry.GetLineItemIds());
            }
            entry.LegacyTargetProgressMigrated = true;
            await JsonFiles.WriteAtomicAsync(
                paths.EnvironmentStatePath(environment.Id),
                state,
                cancellationToken);
        }

        // Disabled targets are skipped, and targets sharing a host and port are sent to once. With
        // no usable target the entry counts as failed and backs off.
        List<ApplianceTarget> targets = route.Targets
            .Where(target => target.Enabled)
            .DistinctBy(target => ApplianceEndpoint.Key(target.Host, target.Port))
            .ToList();
        if (targets.Count == 0) return false;

        // Broadcast tries every target and succeeds only if all succeed. Endpoints that already
        // have the lines report success without resending, so a retry repeats only the failed
        // ones.
        if (string.Equals(route.DeliveryMode, "broadcast", StringComparison.OrdinalIgnoreCase))
        {
            bool allSuccessful = true;
            foreach (ApplianceTarget target in targets)
            {
                if (!await SendToEndpointAsync(environment, state, entry, target, cancellationToken))
                    allSuccessful = false;
            }
            return allSuccessful;
        }

        // Any other mode is failover: targets are tried in configured order and the first success
        // ends the send.
        foreach (ApplianceTarget target in targets)
        {
            if (await SendToEndpointAsync(environment, state, entry, target, cancellationToken))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Sends the entry's undelivered lines to one endpoint. Progress is tracked per order and per
    /// endpoint key, so a line already sent to one appliance is not sent there again, even from
    /// another route's ticket.
    /// </summary>
    private async Task<bool> SendToEndpointAsync(
        EnvironmentConfiguration environment,
        EnvironmentDispatchState state,
        DeliveryQueueEntry entry,
        ApplianceTarget target,
        CancellationToken cancellationToken)
    {
        string endpoint = ApplianceEndpoint.Key(target.Host, target.Port);
        if (!state.DeliveredItemsByEndpoint.TryGetValue(entry.OrderId, out var endpointDeliveries))
            state.DeliveredItemsByEndpoint[entry.OrderId] = endpointDeliveries = new(StringComparer.Ordinal);
        if (!endpointDeliveries.TryGetValue(endpoint, out HashSet<string>? deliveredIds))
            endpointDeliveries[endpoint] = deliveredIds = new(StringComparer.Ordinal);
        // When every line of the entry already reached this endpoint, for example because an
        // earlier send bundled them, the target is marked done without a new send.
        if (entry.GetLineItemIds().All(deliveredIds.Contains))
        {
            entry.DeliveredTargetIds.Add(target.Id);
            await JsonFiles.WriteAtomicAsync(paths.EnvironmentStatePath(environment.Id), state, cancellationToken);
            return true;
        }

        // Other due, validated tickets of the same order join this send when their route is
        // unchanged and would also reach this endpoint. For broadcast that means any enabled
        // target here; for failover, only a first enabled target here. Example: two routes sharing
        // one printer yield a single printed ticket for the order.
        List<DeliveryQueueEntry> ticketsForEndpoint = state.Queue
            .Where(ticket => ticket.OrderId == entry.OrderId &&
                             HasCompleteLineItemReceipts(ticket) &&
                             (ticket.NextAttemptUtc is null || ticket.NextAttemptUtc <= DateTimeOffset.UtcNow) &&
                             (ticket == entry || environment.Routes.Any(route =>
                             {
                                 if (!route.Enabled || route.Id != ticket.RouteId ||
                                     ticket.RoutingFingerprint != RoutingFingerprint(route))
                                     return false;
                                 return string.Equals(
                                     route.DeliveryMode,
                                     "broadcast",
                                     StringComparison.OrdinalIgnoreCase)
                                     ? route.Targets.Any(appliance =>
                                         appliance.Enabled &&
                                         ApplianceEndpoint.Key(appliance.Host, appliance.Port) == endpoint)
                                     : route.Targets.FirstOrDefault(appliance => appliance.Enabled) is { } first &&
                                       ApplianceEndpoint.Key(first.Host, first.Port) == endpoint;
                             })))
            .ToList();
        // Combine the order's pending tickets for this endpoint and skip every line item
        // the appliance has already accepted.
        List<LineItemReceipt> lineItems = ticketsForEndpoint
            .SelectMany(ticket => ticket.LineItemReceipts)
            .Where(item => !deliveredIds.Contains(item.LineItemId))
            .DistinctBy(item => item.LineItemId, StringComparer.Ordinal)
            .ToList();
        // Nothing left to print returns false, so the entry is retried with backoff rather than
        // removed.
        if (lineItems.Count == 0) return false;
        // The combined ticket uses this entry's heading and a 10-second timeout.
        ApplianceOperationResult result = await appliance.SendReceiptAsync(
            target.Host,
            target.Port,
            entry.Heading,
            lineItems.SelectMany(item => item.Items),
            TimeSpan.FromSeconds(10),
            cancellationToken);
        if (!result.Success) return false;
        // Only a successful send records the lines, including those taken from other tickets.
        // Those tickets then pass the all-delivered check above when their turn comes.
        deliveredIds.UnionWith(lineItems.Select(item => item.LineItemId));
        entry.DeliveredTargetIds.Add(target.Id);
        await JsonFiles.WriteAtomicAsync(paths.EnvironmentStatePath(environment.Id), state, cancellationToken);
        return true;
    }

    /// <summary>
    /// Checks that an entry carries validated per-line receipts, each non-empty, whose ids match
    /// its line-item id list exactly.
    /// </summary>
    private static bool HasCompleteLineItemReceipts(DeliveryQueueEntry entry)
    {
        // The legacy format stored only line-item IDs and heading lines. It is deliberately
        // rejected, not guessed at, because IDs alone cannot prove that the current routing
        // configuration still matches them.
        return entry.RoutingValidationVersion >= 2 &&
            entry.LineItemReceipts.Count > 0 &&
            entry.LineItemReceipts.All(item =>
                !string.IsNullOrWhiteSpace(item.LineItemId) && item.Items.Count > 0) &&
            entry.GetLineItemIds()
                .ToHashSet(StringComparer.Ordinal)
                .SetEquals(entry.LineItemReceipts.Select(item => item.LineItemId));
    }

    /// <summary>
    /// Hashes only the fields that decide matching, so editing targets or the delivery mode does
    /// not trigger revalidation. Any change to source, label id or name, or the allowed or denied
    /// lists gives a different SHA-256 hex string.
    /// </summary>
    private static string RoutingFingerprint(RouteConfiguration route)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            route.EffectiveRoutingSource,
            route.CloverLabelId,
            route.CloverLabelName,
            route.AllowedLabels,
            route.DeniedLabels
        }));
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// The key adds a random GUID, so several entries for the same order and route can coexist, one
    /// per poll that found new lines.
    /// </summary>
    private static DeliveryQueueEntry CreateQueueEntry(JsonElement order, RouteConfiguration route)
    {
        var orderId = ReadString(order, "id") ?? "unknown";
        return new DeliveryQueueEntry
        {
            Key = $"{orderId}:{route.Id}:{Guid.NewGuid():N}",
            RouteId = route.Id,
            OrderId = orderId,
            RoutingValidationVersion = 2,
            // New combined routes never use legacy ID-only target progress.
            LegacyTargetProgressMigrated = true,
            RoutingFingerprint = RoutingFingerprint(route),
            Heading = ReadString(order, "title", "note") ?? "Order " + orderId,
            QueuedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Appends one line's receipt to a ticket: the item row, then one row per named modifier. Rows
    /// are kept per line in LineItemReceipts and also flattened into Items.
    /// </summary>
    private static void AddLineItem(DeliveryQueueEntry ticket, JsonElement lineItem)
    {
        string lineItemId = ReadString(lineItem, "id") ?? "unknown";
        string name = ReadString(lineItem, "name", "alternateName") ?? "Unnamed item";
        // Quantity is parsed with the invariant culture, and a missing, unparsable, zero or
        // negative value becomes 1. Example: "2.5" gives 2.5 and "0" gives 1.
        decimal quantity = decimal.TryParse(
            ReadString(lineItem, "unitQty"),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out decimal parsedQuantity) && parsedQuantity > 0 ? parsedQuantity : 1;

        ticket.LineItemIds.Add(lineItemId);
        var receipt = new LineItemReceipt
        {
            LineItemId = lineItemId,
            Items = [new ReceiptItem(quantity, name)]
        };
        if (lineItem.TryGetProperty("modifications", out JsonElement mods) &&
            mods.TryGetProperty("elements", out JsonElement modifications) &&
            modifications.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement modification in modifications.EnumerateArray())
            {
                string? modifierName = ReadString(modification, "name");
                // Modifiers always print with quantity 1, indented under their item with a plus
                // marker; unnamed ones are skipped.
                if (!string.IsNullOrWhiteSpace(modifierName))
                    receipt.Items.Add(new ReceiptItem(1, "  + " + modifierName));
            }
        }
        ticket.LineItemReceipts.Add(receipt);
        ticket.Items.AddRange(receipt.Items);
    }

    /// <summary>
    /// Returns every enabled route that matches the line, in configured order.
    /// </summary>
    private static List<RouteConfiguration> FindRoutes(
        EnvironmentConfiguration environment,
        JsonElement lineItem)
        => environment.Routes.Where(route => route.Enabled && RouteMatches(route, lineItem)).ToList();

    /// <summary>
    /// 'all' matches everything. 'legacy_bar' collects both tag-like and category values and needs
    /// an allowed label and no denied label. Any other source matches when the route's label id or
    /// name equals a value from that source.
    /// </summary>
    private static bool RouteMatches(RouteConfiguration route, JsonElement lineItem)
    {
        string source = route.EffectiveRoutingSource;
        if (source == "all") return true;

        List<string> values = GetRoutingValues(
            lineItem,
            source == "legacy_bar" ? RoutingSources.Automatic : source);
        if (source == "legacy_bar")
        {
            return route.AllowedLabels.Any(label => Matches(values, label)) &&
                   !route.DeniedLabels.Any(label => Matches(values, label));
        }

        // A label id of '*' never matches here.
        return route.CloverLabelId != "*" &&
            (Matches(values, route.CloverLabelId) || Matches(values, route.CloverLabelName));
    }

    /// <summary>
    /// Compares after normalization, and an empty normalized label matches nothing.
    /// </summary>
    private static bool Matches(IEnumerable<string> values, string label)
    {
        string normalizedLabel = Normalize(label);
        if (normalizedLabel.Length == 0) return false;
        return values.Select(Normalize).Any(value => value == normalizedLabel);
    }

    /// <summary>
    /// Lowercases, keeps letters and digits, and turns each run of other characters into one space,
    /// then trims. Example: "  Bar / Drinks!" becomes "bar drinks", and so does "BAR-drinks".
    /// </summary>
    private static string Normalize(string value)
    {
        StringBuilder builder = new(value.Length);
        bool lastWasSeparator = false;
        foreach (char character in value.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                lastWasSeparator = false;
            }
            else if (!lastWasSeparator)
            {
                builder.Append(' ');
                lastWasSeparator = true;
            }
        }
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Values are deduplicated ignoring case. Source 'category' or 'tag' narrows what is collected;
    /// any other value, including 'auto', collects both kinds.
    /// </summary>
    private static List<string> GetRoutingValues(JsonElement lineItem, string source = RoutingSources.Automatic)
    {
        var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectRoutingValues(lineItem, false, values, source);
        return values.ToList();
    }

    /// <summary>
    /// Walks the JSON tree. A property whose lowercase name suggests a category, or a tag, printer,
    /// label, destination, print group or device, switches on collection for its whole subtree.
    /// Example: under item.tags.elements, an object's id and name strings are both kept, because
    /// the tags key enabled that subtree.
    /// </summary>
    private static void CollectRoutingValues(
        JsonElement element,
        bool routingContext,
        HashSet<string> values,
        string source)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                string name = property.Name.ToLowerInvariant();
                bool categoryKey = name.Contains("categor");
                bool tagKey = name.Contains("tag") ||
                              name.Contains("printer") ||
                              name.Contains("label") ||
                              name.Contains("destination") ||
                              name.Contains("printgroup") ||
                              name.Contains("printedto") ||
                              name.Contains("device");
                bool childContext = routingContext || source switch
                {
                    "category" => categoryKey,
                    "tag" => tagKey,
                    _ => categoryKey || tagKey
                };
                CollectRoutingValues(property.Value, childContext, values, source);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement child in element.EnumerateArray())
                CollectRoutingValues(child, routingContext, values, source);
        }
        else if (routingContext && element.ValueKind == JsonValueKind.String &&
                 !string.IsNullOrWhiteSpace(element.GetString()))
        {
            values.Add(element.GetString()!);
        }
    }

    /// <summary>
    /// A line counts as printed if a printed flag, under either spelling, is true, the number 1, or
    /// one of a few truthy strings.
    /// </summary>
    private static bool IsPrinted(JsonElement lineItem)
    {
        foreach (string name in new[] { "printed", "isPrinted" })
        {
            if (lineItem.TryGetProperty(name, out JsonElement value) &&
                (value.ValueKind == JsonValueKind.True ||
                 (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number) && number == 1) ||
                 (value.ValueKind == JsonValueKind.String && new[] { "true", "1", "yes", "printed", "fired" }.Contains(value.GetString(), StringComparer.OrdinalIgnoreCase))))
            {
                return true;
            }
        }

        // Without a printed flag, any print or fire timestamp counts as evidence of printing.
        return new[] {
            "printedTime", "printed_time", "printedAt", "printed_at", "lastPrintedTime", "last_printed_time",
            "printTime", "print_time", "firedTime", "fired_time", "firedAt", "fired_at"
        }.Any(name => lineItem.TryGetProperty(name, out JsonElement value) &&
            value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined &&
            value.ToString().Length > 0);
    }

    /// <summary>
    /// Builds the history record for one order version: each line with an id becomes an item with
    /// quantity, printed state, routing values, matching routes and modifier names. The outcomes
    /// set here are defaults that RunAsync overwrites for lines it snapshots or routes.
    /// </summary>
    private static RecentOrderRecord CreateHistoryOrder(
        EnvironmentConfiguration environment,
        JsonElement order,
        IReadOnlyCollection<JsonElement> lineItems,
        long modifiedTime)
    {
        string orderId = ReadString(order, "id") ?? "unknown";
        RecentOrderRecord historyOrder = new()
        {
            EnvironmentId = environment.Id,
            EnvironmentName = environment.DisplayName,
            OrderId = orderId,
            Heading = ReadString(order, "title", "note") ?? "Order " + orderId,
            ModifiedAtUtc = modifiedTime > 0
                ? DateTimeOffset.FromUnixTimeMilliseconds(modifiedTime)
                : DateTimeOffset.UtcNow,
            ObservedAtUtc = DateTimeOffset.UtcNow,
            OrderJson = OrderDiagnosticExport.Create(order, lineItems, true)
        };

        foreach (JsonElement lineItem in lineItems)
        {
            string lineItemId = ReadString(lineItem, "id") ?? "";
            if (string.IsNullOrWhiteSpace(lineItemId)) continue;
            decimal quantity = decimal.TryParse(
                ReadString(lineItem, "unitQty"),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out decimal parsedQuantity) && parsedQuantity > 0 ? parsedQuantity : 1;
            var routingValues = GetRoutingValues(lineItem);
            List<RouteConfiguration> routes = FindRoutes(environment, lineItem);
            var historyItem = new RecentOrderItem
            {
                LineItemId = lineItemId,
                Name = ReadString(lineItem, "name", "alternateName") ?? "Unnamed item",
                Quantity = quantity,
                Printed = IsPrinted(lineItem),
                RoutingMetadataAvailable = true,
                RoutingValues = routingValues,
                RouteNames = routes.Select(route => route.CloverLabelName).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList(),
                RouteIds = routes.Select(route => route.Id).ToList(),
                Outcome = IsPrinted(lineItem) ? "Printed" : "Observed"
            };
            if (lineItem.TryGetProperty("modifications", out JsonElement modifications) &&
                modifications.TryGetProperty("elements", out JsonElement modifierElements) &&
                modifierElements.ValueKind == JsonValueKind.Array)
            {
                historyItem.Modifiers = modifierElements.EnumerateArray()
                    .Select(modifier => ReadString(modifier, "name"))
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Cast<string>()
                    .ToList();
            }
            historyOrder.Items.Add(historyItem);
        }

        historyOrder.Outcome = SummarizeOutcome(historyOrder.Items);
        return historyOrder;
    }

    private static void UpsertRecentOrder(EnvironmentDispatchState state, RecentOrderRecord order)
    {
        // Removal is by exact order id, so the order has exactly one record after the add.
        state.RecentOrders.RemoveAll(existing =>
            string.Equals(existing.OrderId, order.OrderId, StringComparison.Ordinal));
        state.RecentOrders.Add(order);
    }

    /// <summary>
    /// Updates one line's outcome and re-summarizes its order. It does nothing when the order or
    /// line is no longer in the history, for example after trimming.
    /// </summary>
    private static void SetHistoryOutcome(
        EnvironmentDispatchState state,
        string orderId,
        string lineItemId,
        string outcome)
    {
        RecentOrderRecord? order = state.RecentOrders.FirstOrDefault(item =>
            string.Equals(item.OrderId, orderId, StringComparison.Ordinal));
        RecentOrderItem? item = order?.Items.FirstOrDefault(item =>
            string.Equals(item.LineItemId, lineItemId, StringComparison.Ordinal));
        if (item is null || order is null) return;
        item.Outcome = outcome;
        order.Outcome = SummarizeOutcome(order.Items);
    }

    /// <summary>
    /// Applies an outcome to every line of a ticket. Delivered shows as Waiting for appliance for a
    /// line that another queued ticket of the same order still holds, such as one for a second
    /// route that has not sent yet.
    /// </summary>
    private static void SetTicketHistoryOutcome(
        EnvironmentDispatchState state,
        DeliveryQueueEntry ticket,
        string outcome)
    {
        foreach (string lineItemId in ticket.GetLineItemIds())
        {
            string displayOutcome = outcome == "Delivered" && state.Queue.Any(pending =>
                pending.OrderId == ticket.OrderId &&
                pending.GetLineItemIds().Contains(lineItemId, StringComparer.Ordinal))
                ? "Waiting for appliance"
                : outcome;
            SetHistoryOutcome(state, ticket.OrderId, lineItemId, displayOutcome);
        }
    }

    /// <summary>
    /// The order outcome is the first status in this list that any item has, so pending work
    /// outranks finished work. Example: one Delivered item and one Queued item give Queued. Items
    /// with only other outcomes, such as Route removed, give Observed, and no items give Empty.
    /// </summary>
    private static string SummarizeOutcome(IReadOnlyCollection<RecentOrderItem> items)
    {
        string[] precedence = [
            "Waiting for appliance",
            "Queued",
            "Delivery blocked",
            "No matching route",
            "Delivered",
            "Printed"
        ];
        foreach (string outcome in precedence)
            if (items.Any(item => string.Equals(item.Outcome, outcome, StringComparison.OrdinalIgnoreCase)))
                return outcome;
        return items.Count == 0 ? "Empty" : "Observed";
    }

    private static void TrimState(EnvironmentDispatchState state)
    {
        // Keep only the 50 most recent orders in the history.
        state.RecentOrders = state.RecentOrders
            .OrderByDescending(order => order.ModifiedAtUtc)
            .ThenByDescending(order => order.ObservedAtUtc)
            .Take(50)
            .ToList();
    }

    /// <summary>
    /// Returns the first listed property that is present and not null. Non-string values come back
    /// as raw JSON text, e.g. the number 42 as "42", and a non-object element yields null.
    /// </summary>
    private static string? ReadString(JsonElement element, params string[] names)
    {
        foreach (string name in names)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                element.TryGetProperty(name, out JsonElement value) &&
                value.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            {
                return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first listed property holding a 64-bit integer, or 0. For example, an order
    /// without modifiedTime falls back to createdTime.
    /// </summary>
    private static long ReadInt64(JsonElement element, params string[] names)
    {
        foreach (string name in names)
        {
            if (element.TryGetProperty(name, out JsonElement value) &&
                (value.TryGetInt64(out long number) || long.TryParse(value.ToString(), out number)))
                return number;
        }
        return 0;
    }
}

/*
 * Persists settings and dispatch bookkeeping as JSON files. Each write goes to a uniquely named
 * temporary file, which is flushed to disk and then swapped over the target, so readers see either
 * the old content or the new and never a partial file. The deduplication archive moves the
 * per-order memory of sent items out of live state into one file per order for orders no longer
 * recent or queued, and merges that memory back on request. Settings writes are serialized across
 * processes by an exclusively opened lock file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldaTra.Core;

public static class JsonFiles
{
    public static readonly JsonSerializerOptions Options = new()
    { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static async Task WriteAtomicAsync<T>(string path, T value, CancellationToken cancellationToken = default)
    {
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            // CreateNew fails rather than reuse an existing file. WriteThrough plus the disk flush
            // push the bytes out before the swap.
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, value, Options, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                stream.Flush(flushToDisk: true);
            }
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(path)) File.Replace(temporaryPath, path, null);
            else File.Move(temporaryPath, path);
        }
        finally
        {
            // After a successful swap the temporary file is already gone. On failure it is removed
            // here, and cleanup errors are swallowed so they do not hide the original exception.
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public static async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken = default)
    {
        // A missing file yields the type's default, which is null for classes, and malformed
        // content throws JsonException. Sharing write and delete lets other processes change or
        // replace the file while this read is open.
        if (!File.Exists(path)) return default;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.Asynchronous);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options, cancellationToken);
    }
}

sealed class DispatchDeduplicationArchive(string statePath)
{
    private string DirectoryPath => statePath + ".deduplication";
    /// <summary>
    /// Names each file by the uppercase hex SHA-256 of the UTF-8 order id, which gives a fixed
    /// 64-character name whatever characters the id holds.
    /// </summary>
    private string OrderPath(string orderId) => Path.Combine(DirectoryPath, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(orderId))) + ".json");

    /// <summary>
    /// Merges an archived order back into live state. It stores the order's modified time, marks
    /// each consumed item as "orderId:lineItemId" in PrintedMemory, and unions delivered ids per
    /// endpoint with any already present. If no archive file exists, the state is left unchanged.
    /// </summary>
    public async Task RestoreAsync(string orderId, EnvironmentDispatchState state, CancellationToken cancellationToken)
    {
        var archived = await ReadAsync(orderId, cancellationToken);
        if (archived is null) return;
        state.ProcessedOrderModifiedTimes[orderId] = archived.ModifiedTime;
        foreach (var lineItemId in archived.ConsumedLineItemIds) state.PrintedMemory[orderId + ':' + lineItemId] = true;
        if (!state.DeliveredItemsByEndpoint.TryGetValue(orderId, out var destinations))
            state.DeliveredItemsByEndpoint[orderId] = destinations = new(StringComparer.Ordinal);
        foreach (var (destination, done) in archived.DeliveredItemsByEndpoint)
        {
            if (!destinations.TryGetValue(destination, out var ids)) destinations[destination] = ids = new(StringComparer.Ordinal);
            ids.UnionWith(done);
        }
    }

    public async Task ArchiveEvictedOrdersAsync(EnvironmentDispatchState state, CancellationToken cancellationToken)
    {
        // Orders still in the recent list or the queue stay in memory; every other order id found
        // in the three maps is evicted.
        var retained = state.RecentOrders.Select(order => order.OrderId).Concat(state.Queue.Select(ticket => ticket.OrderId))
            .ToHashSet(StringComparer.Ordinal);
        // Groups printed keys by the text before the first colon, so "o1:L1" and "o1:L2" both fall
        // under "o1".
        var groups = state.PrintedMemory.GroupBy(pair => pair.Key.Split(':', 2)[0]).ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
        var evicted = state.ProcessedOrderModifiedTimes.Keys.Concat(groups.Keys).Concat(state.DeliveredItemsByEndpoint.Keys).Where(id => !retained.Contains(id)).Distinct(StringComparer.Ordinal).ToList();
        foreach (var orderId in evicted)
        {
            var record = await ReadAsync(orderId, cancellationToken) ?? new ArchivedOrder { OrderId = orderId };
            // Keeps the later of the archived and live modified times.
            record.ModifiedTime = Math.Max(record.ModifiedTime, state.ProcessedOrderModifiedTimes.GetValueOrDefault(orderId));
            var items = groups.GetValueOrDefault(orderId) ?? [];
            // Only entries marked true are archived. With {"o1:L1": true, "o1:L2": false}, L1 is
            // recorded and both keys are then dropped from memory.
            foreach (var pair in items.Where(pair => pair.Value)) record.ConsumedLineItemIds.Add(pair.Key[(orderId.Length + 1)..]);
            if (state.DeliveredItemsByEndpoint.TryGetValue(orderId, out var destinations))
                foreach (var (destination, done) in destinations)
                {
                    if (!record.DeliveredItemsByEndpoint.TryGetValue(destination, out var ids)) record.DeliveredItemsByEndpoint[destination] = ids = new(StringComparer.Ordinal);
                    ids.UnionWith(done);
                }
            Directory.CreateDirectory(DirectoryPath);
            // The record is written before the entries are removed, so a failed write leaves the
            // order in memory for a later call.
            await WriteAsync(OrderPath(orderId), record, cancellationToken);
            state.ProcessedOrderModifiedTimes.Remove(orderId);
            state.DeliveredItemsByEndpoint.Remove(orderId);
            foreach (var pair in items) state.PrintedMemory.Remove(pair.Key);
        }
    }

    private async Task<ArchivedOrder?> ReadAsync(string orderId, CancellationToken cancellationToken)
    {
        var path = OrderPath(orderId);
        if (!File.Exists(path)) return null;
        try
        {
            var record = await JsonFiles.ReadAsync<ArchivedOrder>(path, cancellationToken);
            // A record whose order id differs from the requested one, or whose collections are
            // missing, counts as damaged.
            if (record is null || record.OrderId != orderId || record.ConsumedLineItemIds is null || record.DeliveredItemsByEndpoint is null || record.DeliveredItemsByEndpoint.Values.Any(value => value is null)) throw new JsonException("Invalid deduplication record.");
            return record;
        }
        catch (JsonException exception)
        {
            // Damage is raised as InvalidDataException so polling halts instead of forgetting
            // which items were already sent.
            throw new InvalidDataException("Saved duplicate-prevention data is damaged. Polling stopped to avoid resending earlier items. Keep the data files and contact support.", exception);
        }
    }

    private static async Task WriteAsync(string path, ArchivedOrder record, CancellationToken cancellationToken)
    {
        var temporary = path + '.' + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, record, JsonFiles.Options, cancellationToken);
                await stream.FlushAsync(cancellationToken);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private sealed class ArchivedOrder
    {
        public string OrderId { get; set; } = "";
        public long ModifiedTime { get; set; }
        public HashSet<string> ConsumedLineItemIds { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, HashSet<string>> DeliveredItemsByEndpoint { get; set; } = new(StringComparer.Ordinal);
    }
}

public sealed class ConfigurationStore(LocalPaths paths)
{
    public async Task<RaldaTraConfiguration> LoadAsync(CancellationToken cancellationToken = default)
        => await JsonFiles.ReadAsync<RaldaTraConfiguration>(paths.ConfigurationPath, cancellationToken) ?? new();

    public async Task SaveAsync(RaldaTraConfiguration configuration, CancellationToken cancellationToken = default)
    {
        await using var _ = await AcquireLockAsync(cancellationToken);
        await JsonFiles.WriteAtomicAsync(paths.ConfigurationPath, configuration, cancellationToken);
    }

    /// <summary>
    /// Loads, modifies and writes under the lock, so a concurrent save cannot slip in between the
    /// load and the write. Ids match case-insensitively, and an unknown id returns false without
    /// writing anything.
    /// </summary>
    public async Task<bool> AutoPauseEnvironmentAsync(string environmentId, string reason, CancellationToken cancellationToken = default)
    {
        await using var _ = await AcquireLockAsync(cancellationToken);
        var configuration = await LoadAsync(cancellationToken);
        var environment = configuration.Environments.FirstOrDefault(item => string.Equals(item.Id, environmentId, StringComparison.OrdinalIgnoreCase));
        if (environment is null) return false;
        // An environment that is already paused with the same reason returns false, yet its pause
        // time is still refreshed and the file rewritten.
        var changed = environment.Enabled || !string.Equals(environment.AutoPauseReason, reason, StringComparison.Ordinal);
        environment.Enabled = false;
        environment.AutoPausedAtUtc = DateTimeOffset.UtcNow;
        environment.AutoPauseReason = reason;
        await JsonFiles.WriteAtomicAsync(paths.ConfigurationPath, configuration, cancellationToken);
        return changed;
    }

    private async Task<FileStream> AcquireLockAsync(CancellationToken cancellationToken)
    {
        var lockPath = Path.Combine(paths.DataDirectory, "settings.lock");
        // Opening with FileShare.None throws IOException while another holder has the file open,
        // so each failed attempt waits 50 ms, about four seconds over 80 tries. The returned
        // stream is the lock, and disposing it releases the lock.
        for (var attempt = 0; attempt < 80; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { return new(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.Asynchronous); }
            catch (IOException) when (attempt < 79) { await Task.Delay(50, cancellationToken); }
        }
        throw new TimeoutException("Timed out waiting to update RaldaTra settings.");
    }
}

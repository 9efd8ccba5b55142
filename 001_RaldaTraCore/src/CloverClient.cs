/*
 * Defines error and result types for calls to the Clover HTTP API, the shape of queued deliveries,
 * and a helper that turns a response body into a diagnostic string with secrets hidden.
 * ReadSanitizedBodyAsync first replaces each supplied secret value literally. If the body parses
 * as JSON, it then blanks every property whose name contains a sensitive fragment and re-indents
 * the result. Finally it trims the text and caps it at 4096 characters.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RaldaTra.Core;

/// <summary>
/// The status is fixed at 429, and the error carries the wait before retrying along with the body.
/// </summary>
public sealed class CloverRateLimitException(string message, TimeSpan retryAfter, string responseBody)
    : HttpRequestException(message, null, HttpStatusCode.TooManyRequests)
{
    public TimeSpan RetryAfter { get; } = retryAfter;
    public string ResponseBody { get; } = responseBody;
}

public sealed class CloverApiException(
    string message,
    HttpStatusCode statusCode,
    string reasonPhrase,
    string responseBody)
    : HttpRequestException(message, null, statusCode)
{
    public string ReasonPhrase { get; } = reasonPhrase;
    public string ResponseBody { get; } = responseBody;
}

public static class CloverHttpDiagnostics
{
    private const int MaximumBodyLength = 4096;

    /// <summary>
    /// Matched as case-insensitive substrings of property names, so "access_token" or
    /// "ClientSecret" are both caught.
    /// </summary>
    private static readonly string[] SensitivePropertyFragments =
    [
        "token",
        "secret",
        "authorization",
        "password",
        "credential"
    ];

    public static async Task<string> ReadSanitizedBodyAsync(
        HttpContent content, CancellationToken cancellationToken, params string[] secretValues)
    {
        var body = await content.ReadAsStringAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(body))
        {
            return "(empty response body)";
        }

        // Blank values and values shorter than four characters are skipped, which keeps tiny
        // strings from blanking unrelated text.
        foreach (var secretValue in secretValues.Where(value => !string.IsNullOrWhiteSpace(value) && value.Length >= 4))
        {
            // This runs before JSON parsing, so secrets are hidden even in non-JSON bodies or
            // under property names that match no fragment.
            body = body.Replace(secretValue, "[redacted]", StringComparison.Ordinal);
        }

        try
        {
            // Parse returns null for the literal "null", which leaves the body unchanged.
            if (JsonNode.Parse(body) is JsonNode root)
            {
                RedactSensitiveProperties(root);
                // Indenting can make the body longer, so the length cap is checked only
                // afterwards.
                body = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            }
        }
        catch (JsonException)
        {
            // Non-JSON diagnostics remain readable after redaction and length bounding.
        }

        body = body.Trim();
        // For example, a 5000-character body keeps its first 4096 characters plus the truncation
        // note.
        return body.Length <= MaximumBodyLength
            ? body
            : body[..MaximumBodyLength] + "\n… response body truncated by RaldaTra";
    }

    private static void RedactSensitiveProperties(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
                // The list is a snapshot, because assigning obj[key] while enumerating the object
                // itself would throw.
                foreach (var property in obj.ToList())
                {
                    if (SensitivePropertyFragments.Any(fragment =>
                        property.Key.Contains(fragment, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The whole value is replaced, nested objects included, so there is no
                        // recursion into it.
                        obj[property.Key] = "[redacted]";
                        continue;
                    }

                    if (property.Value is JsonNode child)
                    {
                        RedactSensitiveProperties(child);
                    }
                }
                break;
            case JsonArray array:
                // OfType drops null elements, which have nothing to redact.
                foreach (var child in array.OfType<JsonNode>())
                {
                    RedactSensitiveProperties(child);
                }
                break;
        }
    }
}

public sealed class DeliveryQueueEntry
{
    public string RoutingFingerprint { get; set; } = "";
    public bool LegacyTargetProgressMigrated { get; set; }
    public int RoutingValidationVersion { get; set; }

    public List<LineItemReceipt> LineItemReceipts { get; set; } = new();

    /// <summary>
    /// Prefers the LineItemIds list and falls back to the single LineItemId. For example, an empty
    /// list with LineItemId "A" yields ["A"], and with both empty it yields nothing.
    /// </summary>
    public IEnumerable<string> GetLineItemIds() =>
        LineItemIds.Count > 0
            ? LineItemIds
            : string.IsNullOrEmpty(LineItemId)
                ? []
                : [LineItemId];

    public string Key { get; set; } = "";
    public string RouteId { get; set; } = "";
    public string OrderId { get; set; } = "";
    public string LineItemId { get; set; } = "";
    public string Heading { get; set; } = "RaldaTra";
    public List<string> LineItemIds { get; set; } = new();
    public List<ReceiptItem> Items { get; set; } = new();
    public HashSet<string> DeliveredTargetIds { get; set; } = new(StringComparer.Ordinal);
    public DateTimeOffset QueuedAtUtc { get; set; }
    public int Attempts { get; set; }
    public DateTimeOffset? LastAttemptUtc { get; set; }
    public DateTimeOffset? NextAttemptUtc { get; set; }
    public string? LastError { get; set; }
}

public sealed class LineItemReceipt
{
    public string LineItemId { get; set; } = "";
    public List<ReceiptItem> Items { get; set; } = new();
}

public sealed record CloverRoutingLabel(string Id, string Name, string Source)
{
    /// <summary>
    /// For example, Name "Bar" and Source "category" give "Bar · category".
    /// </summary>
    public string DisplayText => $"{Name} · {Source}";
}

public sealed record CloverConnectionTestResult(
    bool? Success,
    string Message,
    long LatencyMilliseconds,
    int? HttpStatusCode = null,
    string HttpReasonPhrase = "",
    string ResponseBody = "")
{
    /// <summary>
    /// For example, status 401, Message "Unauthorized" and 120 ms give "HTTP 401 · Unauthorized
    /// (120 ms)"; with no status the result is "Unauthorized (120 ms)".
    /// </summary>
    public string DisplayText => HttpStatusCode is { } statusCode
        ? $"HTTP {statusCode} · {Message} ({LatencyMilliseconds} ms)"
        : $"{Message} ({LatencyMilliseconds} ms)";
}

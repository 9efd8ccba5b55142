/*
 * Builds a diagnostic JSON snapshot of an order. The order is copied into a mutable node tree, its
 * lineItems are replaced by the given items wrapped as {"elements": [...]}, and any property whose
 * name is in the private-field set is replaced, at any depth and case-insensitively, by
 * "[REDACTED]". When bounded and the UTF-8 result exceeds 256 KB, only the order id and an
 * omission marker are returned.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RaldaTra.Core;

public static class OrderDiagnosticExport
{
    public const int MaximumSnapshotBytes = 256 * 1024;
    private static readonly HashSet<string> PrivateFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "customers", "customer", "payments", "payment", "creditCard", "card", "employee", "employees",
        "email", "emailAddress", "phone", "phoneNumber", "address", "billingAddress", "shippingAddress",
        "token", "access_token", "accessToken", "refresh_token", "refreshToken", "authorization", "secret", "password"
    };

    public static string Create(JsonElement order, IEnumerable<JsonElement> lineItems, bool bounded = true)
    {
        var root = JsonNode.Parse(order.GetRawText())!.AsObject();
        root["lineItems"] = new JsonObject { ["elements"] = new JsonArray([.. lineItems.Select(item => JsonNode.Parse(item.GetRawText())!)]) };
        // The line items are added before sanitizing so they are redacted too. A matched field
        // loses its whole subtree, so a customer object becomes a single string.
        Sanitize(root);
        var json = root.ToJsonString();
        return bounded && Encoding.UTF8.GetByteCount(json) > MaximumSnapshotBytes
            ? JsonSerializer.Serialize(new { id = order.GetProperty("id").GetString(), snapshotOmitted = true, message = "Order JSON exceeds the 256 KB history limit. Load the order by ID to inspect its items; use fewer items for a diagnostic sample." })
            : json;
    }

    private static void Sanitize(JsonNode node)
    {
        if (node is JsonObject values)
        {
            // ToList takes a copy first because assigning values[field.Key] while enumerating the
            // object itself would change the collection being enumerated.
            foreach (var field in values.ToList())
            {
                if (PrivateFields.Contains(field.Key)) values[field.Key] = "[REDACTED]";
                else Sanitize(field.Value!);
            }
        }
        else if (node is JsonArray items)
        {
            foreach (var item in items) if (item is not null) Sanitize(item);
        }
    }
}

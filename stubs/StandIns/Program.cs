/*
 * Stand-ins for the four outside parties the print bridge talks to, for runs on a machine that has
 * none of them. Not the real services: each does only what the project's calls need. The first
 * argument picks one; the HTTP ones take the host's --urls=http://127.0.0.1:<port>.
 *   clover <data.json>                   Clover REST API: orders, line items, inventory items, tags
 *                                        and categories from the data file, re-read per request,
 *                                        behind its accessToken (401 otherwise), and the OAuth refresh
 *   licence                              licence server: refuses every validation with HTTP 403
 *   manifest <manifest.json> <key.pem>   release manifest server: the manifest signed with the
 *                                        private key in the envelope RsaSignatureVerifier reads
 *   appliance <port>                     raw TCP receipt appliance: prints each ticket's text
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var part = args.FirstOrDefault();
var operands = args.Skip(1).TakeWhile(argument => !argument.StartsWith("--")).ToArray();
if (part == "appliance")
{
    await RunApplianceAsync(int.Parse(operands[0]));
    return;
}

var app = WebApplication.CreateBuilder(args.Skip(1 + operands.Length).ToArray()).Build();
switch (part)
{
    case "clover":
        app.MapGet("/v3/merchants/{merchantId}/{**path}", (string merchantId, string path, HttpRequest request) => ServeClover(operands[0], merchantId, path, request));
        app.MapPost("/oauth/v2/refresh", async (HttpRequest request) =>
        {
            var data = JsonNode.Parse(File.ReadAllText(operands[0]))!;
            var body = await JsonNode.ParseAsync(request.Body);
            return (string?)body?["refresh_token"] == (string?)data["refreshToken"]
                ? Results.Json(new { access_token = (string?)data["accessToken"], refresh_token = (string?)data["refreshToken"] })
                : Results.Json(new { message = "Unknown refresh token" }, statusCode: 401);
        });
        break;
    case "licence":
        app.MapPost("/{**path}", () => Results.Json(new { reason = "This device holds no licence." }, statusCode: 403));
        break;
    case "manifest":
        app.MapGet("/{**path}", () =>
        {
            var payload = File.ReadAllBytes(operands[0]);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(operands[1]));
            var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Results.Json(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) });
        });
        break;
    default:
        Console.Error.WriteLine("Usage: StandIns clover <data.json> | licence | manifest <manifest.json> <key.pem> | appliance <port>");
        return;
}
await app.RunAsync();

// Orders without their lineItems, filtered by "modifiedTime>N", sorted by modifiedTime and paged
// by offset and limit; an order's line items; one inventory item; the tag and category lists.
static IResult ServeClover(string dataPath, string merchantId, string path, HttpRequest request)
{
    var data = JsonNode.Parse(File.ReadAllText(dataPath))!;
    if (request.Headers.Authorization.ToString() != "Bearer " + (string?)data["accessToken"])
        return Results.Json(new { message = "401 Unauthorized" }, statusCode: 401);
    if (merchantId != (string?)data["merchantId"])
        return Results.NotFound();
    var limit = int.TryParse(request.Query["limit"], out var parsedLimit) ? parsedLimit : 100;
    var offset = int.TryParse(request.Query["offset"], out var parsedOffset) ? parsedOffset : 0;
    var orders = data["orders"]!.AsArray().Select(order => order!.AsObject());
    JsonObject? Find(IEnumerable<JsonObject> elements, string id) => elements.FirstOrDefault(element => (string?)element["id"] == id);
    JsonObject WithoutLineItems(JsonObject order) { var copy = order.DeepClone().AsObject(); copy.Remove("lineItems"); return copy; }
    IResult Page(IEnumerable<JsonNode?> elements) => Results.Json(new { elements = elements.Skip(offset).Take(limit).Select(element => element?.DeepClone()).ToArray() });

    var segments = path.Split('/');
    switch (segments)
    {
        case ["orders"]:
            var filter = request.Query["filter"].ToString();
            var after = filter.StartsWith("modifiedTime>") ? long.Parse(filter["modifiedTime>".Length..]) : long.MinValue;
            return Page(orders.Where(order => (long)order["modifiedTime"]! > after).OrderBy(order => (long)order["modifiedTime"]!).Select(WithoutLineItems));
        case ["orders", var orderId]:
            return Find(orders, orderId) is { } order ? Results.Json(WithoutLineItems(order)) : Results.NotFound();
        case ["orders", var orderId, "line_items"]:
            return Find(orders, orderId) is { } withLines ? Page(withLines["lineItems"]!.AsArray()) : Results.NotFound();
        case ["items", var itemId]:
            return Find(data["items"]!.AsArray().Select(item => item!.AsObject()), itemId) is { } item ? Results.Json(item) : Results.NotFound();
        case ["tags" or "categories"]:
            return Page(data[segments[0]]!.AsArray());
        default:
            return Results.NotFound();
    }
}

// Reads each connection to its end, drops the printer's control sequences and prints the text.
static async Task RunApplianceAsync(int port)
{
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    Console.WriteLine($"Appliance stand-in listening on 127.0.0.1:{port}");
    while (true)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var received = new MemoryStream();
        await client.GetStream().CopyToAsync(received);
        var bytes = received.ToArray();
        var text = new List<byte>();
        for (var index = 0; index < bytes.Length; index++)
        {
            // ESC and GS start a command: "@" takes no operand, "V" (cut) takes two, others one.
            if (bytes[index] is 0x1B or 0x1D)
                index += index + 1 < bytes.Length && bytes[index + 1] == 0x40 ? 1 : index + 1 < bytes.Length && bytes[index + 1] == 0x56 ? 3 : 2;
            else
                text.Add(bytes[index]);
        }
        Console.WriteLine(bytes.Length == 0 ? "(connection test, no ticket)" : $"--- ticket ({bytes.Length} bytes) ---\n{Encoding.UTF8.GetString([.. text]).TrimEnd()}");
    }
}

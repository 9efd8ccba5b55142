/*
 * Checks that a merchant credential can reach the orders and inventory endpoints, and loads tag
 * and category names used for routing. Both paths get a token from CloverAccessTokenProvider and
 * send authenticated GETs through SendAsync. On a 401 they retry once with a forced refresh when
 * the environment holds a refreshable OAuth pair. TestConnectionAsync turns every outcome except
 * the caller's cancellation into a CloverConnectionTestResult. GetRoutingLabelsAsync throws only
 * when no label was read and at least one collection failed.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace RaldaTra.Core;

public sealed class CloverMetadataClient
{
    private readonly HttpClient _httpClient;
    private readonly CloverAccessTokenProvider _tokenProvider;

    public CloverMetadataClient(HttpClient httpClient, CloverAccessTokenProvider tokenProvider)
    {
        _httpClient = httpClient;
        _tokenProvider = tokenProvider;
    }

    /// <summary>
    /// Probes run in order and stop at the first failure. The result's first value is true when
    /// every probe succeeds and false on a rejection. It is null when the server answers 429, as
    /// set by CreateFailureAsync.
    /// </summary>
    public async Task<CloverConnectionTestResult> TestConnectionAsync(
        EnvironmentConfiguration environment,
        CancellationToken cancellationToken = default)
    {
        var timer = Stopwatch.StartNew();
        try
        {
            var token = await _tokenProvider.GetAccessTokenAsync(environment, cancellationToken: cancellationToken);
            // Escaping keeps a merchant ID containing '/' or '?' from changing the request path or
            // query.
            var merchantId = Uri.EscapeDataString(environment.CloverMerchantId);
            var probes = new[]
            {
                new CloverCapabilityProbe(
                    "Orders",
                    "Read orders",
                    $"/v3/merchants/{merchantId}/orders?limit=1"),
                new CloverCapabilityProbe(
                    "Inventory routing metadata",
                    "Read inventory",
                    $"/v3/merchants/{merchantId}/tags?limit=1")
            };

            // Only one forced refresh is allowed across both probes. If the orders probe already
            // refreshed, a later 401 on inventory is reported as a failure instead of refreshing
            // again. The refreshed token is reused for the remaining probes.
            var refreshedAfterRejection = false;
            foreach (var probe in probes)
            {
                var uri = new Uri(new Uri(environment.CloverBaseUrl.TrimEnd('/')), probe.Path);
                var response = await SendAsync(uri, token, cancellationToken);
                if (!refreshedAfterRejection
                    && response.StatusCode == HttpStatusCode.Unauthorized
                    && await _tokenProvider.HasRefreshableOAuthAsync(environment, cancellationToken))
                {
                    // The rejected response must be disposed here, because only the response
                    // finally held in the variable is wrapped by the using block below.
                    response.Dispose();
                    token = await _tokenProvider.GetAccessTokenAsync(environment, forceRefresh: true, cancellationToken);
                    refreshedAfterRejection = true;
                    response = await SendAsync(uri, token, cancellationToken);
                }

                using (response)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    timer.Stop();
                    // The timer stops before the error body is read, so the elapsed time covers
                    // the requests and not the body download.
                    return await CreateFailureAsync(response, probe, token, timer.ElapsedMilliseconds, cancellationToken);
                }
            }

            timer.Stop();
            // Success reports 200 whatever 2xx codes the probes actually returned.
            return new CloverConnectionTestResult(
                true,
                "Token is valid for Clover orders and inventory routing.",
                timer.ElapsedMilliseconds,
                (int)HttpStatusCode.OK,
                HttpStatusCode.OK.ToString(),
                "");
        }
        catch (CloverOAuthException exception)
        {
            // Refresh errors keep Clover's HTTP status and response body, so the caller can show
            // what the refresh endpoint returned. Refresh errors include a rejected or expired
            // refresh token and an incomplete token pair.
            timer.Stop();
            return new CloverConnectionTestResult(
                false,
                exception.Message,
                timer.ElapsedMilliseconds,
                exception.StatusCode is null ? null : (int)exception.StatusCode,
                exception.StatusCode?.ToString() ?? "",
                exception.ResponseBody);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Network errors, timeouts, a missing stored token and a bad base URL all become a
            // failure with no status code. The filter lets the caller's cancellation propagate.
            timer.Stop();
            return new CloverConnectionTestResult(
                false,
                $"Could not reach Clover: {exception.Message}",
                timer.ElapsedMilliseconds,
                null,
                "",
                "");
        }
    }

    /// <summary>
    /// Name and RequiredPermission only feed the failure messages. Path is resolved against the
    /// base URL.
    /// </summary>
    private sealed record CloverCapabilityProbe(
        string Name,
        string RequiredPermission,
        string Path);

    /// <summary>
    /// Each collection is loaded separately, so a failing categories call still returns tags and
    /// vice versa. When nothing was read and something failed, the first error becomes the inner
    /// exception. The caller's cancellation is not caught and propagates; a timeout is an error.
    /// </summary>
    public async Task<IReadOnlyList<CloverRoutingLabel>> GetRoutingLabelsAsync(
        EnvironmentConfiguration environment,
        CancellationToken cancellationToken = default)
    {
        var results = new List<CloverRoutingLabel>();
        var errors = new List<Exception>();

        foreach (var collection in new[]
        {
            ("tags", "Item label"),
            ("categories", "Category")
        })
        {
            try
            {
                results.AddRange(await GetCollectionAsync(environment, collection.Item1, collection.Item2, cancellationToken));
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                errors.Add(exception);
            }
        }

        if (results.Count == 0 && errors.Count > 0)
        {
            throw new InvalidOperationException(
                "Clover routing metadata could not be loaded. Verify the merchant ID, API environment, token, and inventory permissions.",
                errors[0]);
        }

        // Entries missing an id or name are dropped. Duplicates are removed by source plus id,
        // ignoring case, so tag "a1" and category "A1" both stay because their sources differ.
        // Results are then sorted by name in the current culture.
        return results
            .Where(result => !string.IsNullOrWhiteSpace(result.Id) && !string.IsNullOrWhiteSpace(result.Name))
            .DistinctBy(result => $"{result.Source}:{result.Id}", StringComparer.OrdinalIgnoreCase)
            .OrderBy(result => result.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private async Task<IReadOnlyList<CloverRoutingLabel>> GetCollectionAsync(
        EnvironmentConfiguration environment,
        string collection,
        string source,
        CancellationToken cancellationToken)
    {
        // Tags are requested with printers expanded so ReadRoutingLabels can tell printer-linked
        // tags apart. Each collection is fetched with one request using limit=1000, and no further
        // pages are requested.
        var query = collection == "tags"
            ? "?limit=1000&expand=printers"
            : "?limit=1000";
        var uri = new Uri(
            new Uri(environment.CloverBaseUrl.TrimEnd('/')),
            $"/v3/merchants/{Uri.EscapeDataString(environment.CloverMerchantId)}/{collection}{query}");
        // A token is requested per collection, so loading both collections calls the provider
        // twice.
        var token = await _tokenProvider.GetAccessTokenAsync(environment, cancellationToken: cancellationToken);
        var response = await SendAsync(uri, token, cancellationToken);
        // Unlike TestConnectionAsync, nothing is shared between calls, so each collection can
        // trigger its own forced refresh.
        if (response.StatusCode == HttpStatusCode.Unauthorized
            && await _tokenProvider.HasRefreshableOAuthAsync(environment, cancellationToken))
        {
            response.Dispose();
            token = await _tokenProvider.GetAccessTokenAsync(environment, forceRefresh: true, cancellationToken);
            response = await SendAsync(uri, token, cancellationToken);
        }

        using (response)
        {
            // A non-success status after any retry throws HttpRequestException.
            // GetRoutingLabelsAsync records it as this collection's error.
            response.EnsureSuccessStatusCode();
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            return ReadRoutingLabels(document, collection, source);
        }
    }

    /// <summary>
    /// A missing or non-array "elements" property yields an empty list rather than an error. A
    /// missing id or name becomes an empty string and is filtered out later. A non-string id or
    /// name makes GetString throw, which fails the whole collection.
    /// </summary>
    private static IReadOnlyList<CloverRoutingLabel> ReadRoutingLabels(
        JsonDocument document,
        string collection,
        string source)
    {
        if (!document.RootElement.TryGetProperty("elements", out var elements)
            || elements.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<CloverRoutingLabel>();
        }

        return elements.EnumerateArray()
            .Select(element =>
            {
                var id = element.TryGetProperty("id", out var idValue) ? idValue.GetString() ?? "" : "";
                var name = element.TryGetProperty("name", out var nameValue) ? nameValue.GetString() ?? "" : "";
                // A tag with at least one printer in printers.elements is labelled "Printer
                // label". For example, {"id":"T1","name":"Bar","printers":{"elements":[{}]}} gets
                // that source, while an empty printers array keeps "Item label". Categories always
                // keep their passed source.
                var labelSource = collection == "tags" && HasElements(element, "printers")
                    ? "Printer label"
                    : source;
                return new CloverRoutingLabel(id, name, labelSource);
            })
            .ToList();
    }

    /// <summary>
    /// True only when the property exists and holds a non-empty "elements" array. If the property
    /// is not a JSON object, TryGetProperty throws.
    /// </summary>
    private static bool HasElements(JsonElement element, string propertyName) =>
        element.TryGetProperty(propertyName, out var nested)
        && nested.TryGetProperty("elements", out var elements)
        && elements.ValueKind == JsonValueKind.Array
        && elements.GetArrayLength() > 0;

    /// <summary>
    /// Builds the failure result from the first failing probe. The body is read through
    /// CloverHttpDiagnostics, which is given the token that was sent.
    /// </summary>
    private static async Task<CloverConnectionTestResult> CreateFailureAsync(
        HttpResponseMessage response,
        CloverCapabilityProbe probe,
        string token,
        long elapsedMilliseconds,
        CancellationToken cancellationToken)
    {
        var body = await CloverHttpDiagnostics.ReadSanitizedBodyAsync(response.Content, cancellationToken, token);
        // A null success flag separates a throttled check from a rejected credential, so the
        // caller can retry later instead of reporting a bad token.
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            return new CloverConnectionTestResult(
                null,
                $"Clover rate limited the {probe.Name} check. Try again after the polling pause.",
                elapsedMilliseconds,
                (int)response.StatusCode,
                response.ReasonPhrase ?? "",
                body);
        }

        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized =>
                $"Clover rejected access to {probe.Name}. Confirm that this token belongs to the selected merchant and grants {probe.RequiredPermission}.",
            HttpStatusCode.Forbidden => $"The credential is valid but does not grant {probe.RequiredPermission} for {probe.Name}.",
            HttpStatusCode.NotFound => "Merchant was not found in the selected Clover environment.",
            _ => $"Clover returned an unsuccessful response for {probe.Name}."
        };

        return new CloverConnectionTestResult(
            false,
            message,
            elapsedMilliseconds,
            (int)response.StatusCode,
            response.ReasonPhrase ?? "",
            body);
    }

    /// <summary>
    /// ResponseHeadersRead returns once headers arrive, so the body stays unread on the connection.
    /// The caller owns the returned response and must dispose it. The token is trimmed so stray
    /// whitespace from storage does not corrupt the header.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Uri uri, string token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
        request.Headers.UserAgent.ParseAdd($"RaldaTra/{VersionInfo.Current}");
        return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }
}

/*
 * Rebuilds the app configuration from a legacy config.json. Each object under "profiles", or each
 * string holding a JSON object there, becomes one environment. If no profile yields one, the root
 * itself is imported as a single environment. Merchant, URL, secret and webhook values come from
 * the profile first and fall back to the root only for the active profile, while polling, send
 * delay and routing labels always fall back to the root. Tokens and webhook secrets are written to
 * the secret store under names built from the environment id, and the configuration keeps only
 * those names. The configuration is saved before data and logs are copied into a time-stamped
 * archive folder.
 */
using System.Text.Json;

namespace RaldaTra.Core;

public sealed class LegacyImporter(LocalPaths paths, ConfigurationStore configurationStore, ISecretStore secretStore)
{
    private readonly LocalPaths _paths = paths;
    private readonly ConfigurationStore _configurationStore = configurationStore;
    private readonly ISecretStore _secretStore = secretStore;

    /// <summary>
    /// Returns the environment count, the number of non-blank secrets written and the archive
    /// folder. Throws when config.json is missing or its root is not an object, and
    /// JsonDocument.Parse throws JsonException on malformed text.
    /// </summary>
    public async Task<LegacyImportResult> ImportAsync(string legacyRoot, CancellationToken cancellationToken = default)
    {
        var legacyConfig = Path.Combine(legacyRoot, "config.json");
        if (!File.Exists(legacyConfig)) throw new FileNotFoundException("A legacy config.json was not found.", legacyConfig);

        var text = await File.ReadAllTextAsync(legacyConfig, cancellationToken);
        using var document = JsonDocument.Parse(text);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("The legacy config.json root must be a JSON object.");

        var configuration = new RaldaTraConfiguration();
        var secretsImported = 0;

        // app.env names the active profile and is matched against raw profile names
        // case-insensitively; the matching profile is the one imported with Enabled set and root
        // fallbacks.
        var activeEnvironment = GetString(document.RootElement, "app", "env");
        if (document.RootElement.TryGetProperty("profiles", out var profiles) && TryGetObject(profiles, out var profileObjects))
        {
            foreach (var profile in profileObjects.EnumerateObject())
            {
                // Profile values that are neither objects nor strings holding a JSON object are
                // skipped.
                if (!TryGetObject(profile.Value, out var values)) continue;
                secretsImported += await ImportEnvironmentAsync(configuration, profile.Name, values, document.RootElement, string.Equals(profile.Name, activeEnvironment, StringComparison.OrdinalIgnoreCase), cancellationToken);
            }
        }

        // No profile produced an environment, because there were none, none were objects, or every
        // name normalized to empty. The whole root is then one enabled environment named after
        // app.env, or "legacy" when that normalizes to empty, e.g. app.env "--" gives "".
        if (configuration.Environments.Count == 0)
        {
            var id = NormalizeEnvironmentId(activeEnvironment);
            if (string.IsNullOrWhiteSpace(id)) id = "legacy";
            secretsImported += await ImportEnvironmentAsync(configuration, id, document.RootElement, document.RootElement, true, cancellationToken);
        }
        if (configuration.Environments.Count == 0) throw new InvalidDataException("No usable environment settings were found in the legacy config.json.");

        await _configurationStore.SaveAsync(configuration, cancellationToken);
        // Files are copied, not moved, so the legacy data and logs stay where they were.
        var archive = await ArchiveOperationalDataAsync(legacyRoot, cancellationToken);
        return new LegacyImportResult(configuration.Environments.Count, secretsImported, archive);
    }

    /// <summary>
    /// Adds one environment and returns how many of its three secrets (merchant token, webhook
    /// authorization, verification secret) were non-blank and stored. A name that normalizes to
    /// empty adds nothing and returns 0. The enabled flag also switches on fallback to root values.
    /// </summary>
    private async Task<int> ImportEnvironmentAsync(RaldaTraConfiguration configuration, string profileName, JsonElement source, JsonElement root, bool enabled, CancellationToken cancellationToken)
    {
        var id = NormalizeEnvironmentId(profileName);
        if (string.IsNullOrWhiteSpace(id)) return 0;

        // Root values fill in only for the enabled profile, so an inactive profile does not
        // inherit the active site's merchant or URL.
        var merchantId = enabled ? FirstNonEmpty(GetString(source, "clover_merchant_id"), GetString(root, "clover_merchant_id")) : GetString(source, "clover_merchant_id");
        var baseUrl = enabled ? FirstNonEmpty(GetString(source, "base_url"), GetString(root, "base_url")) : GetString(source, "base_url");
        // With no base URL, the host is chosen from the id: an id containing "sandbox" in any case
        // gets the sandbox API host, and any other id gets the production host.
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = id.Contains("sandbox", StringComparison.OrdinalIgnoreCase) ? CloverApiEnvironments.SandboxUrl : CloverApiEnvironments.ProductionUrl;

        // Polling interval is the first positive of profile, root and 10, clamped to 5..300, so 2
        // becomes 5 and 600 becomes 300. Send delay may be 0, so it uses nullable reads: a profile
        // value of -1 falls through to the root, a missing value defaults to 5, and the result is
        // clamped to 0..60.
        var environment = new EnvironmentConfiguration
        {
            Id = id,
            DisplayName = profileName,
            Enabled = enabled,
            CloverMerchantId = merchantId,
            CloverBaseUrl = baseUrl,
            CloverTokenSecretRef = $"clover.{id}.merchant-token",
            CloverOAuthTokenSecretRef = $"clover.{id}.oauth-token-pair",
            PollingIntervalSeconds = Math.Clamp(FirstPositive(GetInt32(source, "polling", "interval_seconds"), GetInt32(root, "polling", "interval_seconds"), 10), 5, 300),
            SendDelaySeconds = Math.Clamp(FirstNonNegative(GetNullableInt32(source, "queue", "inter_send_delay_seconds"), GetNullableInt32(root, "queue", "inter_send_delay_seconds"), 5), 0, 60),
            Webhook = ReadWebhook(source, root, id, enabled)
        };
        // ReadWebhook always returns a positive port, falling back to 5000, so in practice a known
        // host decides whether the catch-all "*" route is created. Its label lists fall back to
        // the bar and kitchen words below when no routing arrays exist.
        if (!string.IsNullOrWhiteSpace(environment.Webhook.Host) && environment.Webhook.Port > 0)
        {
            environment.Routes.Add(new RouteConfiguration
            {
                CloverLabelId = "*", CloverLabelName = "Legacy bar labels", RoutingSource = "legacy_bar",
                AllowedLabels = ReadRoutingLabels(source, root, "allowed_labels", ["bar", "barra", "raldatra", "raldatra"]),
                DeniedLabels = ReadRoutingLabels(source, root, "denied_labels", ["kitchen", "cocina", "food"]),
                DeliveryMode = "primary_with_failover",
                Targets = [new ApplianceTarget { DisplayName = "Imported appliance", Host = environment.Webhook.Host, Port = environment.Webhook.Port }]
            });
        }
        // The environment is added before its secrets are written. If a secret write throws,
        // ImportAsync stops before SaveAsync, but secrets already written stay in the store.
        configuration.Environments.Add(environment);

        var secretsImported = 0;
        secretsImported += await ImportSecretAsync(environment.CloverTokenSecretRef, enabled ? FirstNonEmpty(GetString(source, "clover_merchant_token"), GetString(root, "clover_merchant_token")) : GetString(source, "clover_merchant_token"), cancellationToken);
        secretsImported += await ImportSecretAsync(environment.Webhook.AuthorizationSecretRef, enabled ? FirstNonEmpty(GetString(source, "webhook_auth"), GetString(root, "webhook_auth")) : GetString(source, "webhook_auth"), cancellationToken);
        // The verification secret is read only from inside a webhook object, never from a
        // top-level key.
        secretsImported += await ImportSecretAsync(environment.Webhook.VerificationSecretRef, enabled ? FirstNonEmpty(GetWebhookString(source, "verification_secret"), GetWebhookString(root, "verification_secret")) : GetWebhookString(source, "verification_secret"), cancellationToken);
        return secretsImported;
    }

    /// <summary>
    /// Host is taken from webhook.url, then webhook.host, then a plain string webhook value, then
    /// the flat webhook_url key, and root values are consulted only with useRootFallback. Port
    /// defaults to 5000, delivery mode to raw_tcp and Enabled to true.
    /// </summary>
    private static WebhookConfiguration ReadWebhook(JsonElement source, JsonElement root, string environmentId, bool useRootFallback)
    {
        var sourceWebhook = GetWebhookElement(source);
        var rootWebhook = GetWebhookElement(root);
        var host = useRootFallback ? FirstNonEmpty(GetWebhookHost(source), GetWebhookHost(root), GetString(source, "webhook_url"), GetString(root, "webhook_url")) : FirstNonEmpty(GetWebhookHost(source), GetString(source, "webhook_url"));
        var port = useRootFallback ? FirstPositive(GetInt32(sourceWebhook, "port"), GetInt32(rootWebhook, "port"), GetInt32(source, "webhook_port"), GetInt32(root, "webhook_port"), 5000) : FirstPositive(GetInt32(sourceWebhook, "port"), GetInt32(source, "webhook_port"), 5000);
        return new WebhookConfiguration
        {
            Enabled = GetBoolean(sourceWebhook, "enabled", useRootFallback ? GetBoolean(rootWebhook, "enabled", true) : true),
            Host = host,
            Port = port,
            DeliveryMode = useRootFallback ? FirstNonEmpty(GetString(sourceWebhook, "delivery_mode"), GetString(rootWebhook, "delivery_mode"), DispatchDeliveryModes.RawTcp) : FirstNonEmpty(GetString(sourceWebhook, "delivery_mode"), DispatchDeliveryModes.RawTcp),
            AuthorizationSecretRef = $"clover.{environmentId}.webhook-auth",
            VerificationSecretRef = $"clover.{environmentId}.verification-secret"
        };
    }

    /// <summary>
    /// A blank value counts 0 and writes nothing, so any secret already stored under that name is
    /// kept.
    /// </summary>
    private async Task<int> ImportSecretAsync(string name, string value, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;
        await _secretStore.SetAsync(name, value, cancellationToken);
        return 1;
    }

    /// <summary>
    /// Files keep their path relative to the legacy root, e.g. logs/old/a.log lands at
    /// &lt;archive&gt;/logs/old/a.log. The folder is named by UTC time to the second, and its path
    /// is returned even when neither source folder exists and nothing was created.
    /// </summary>
    private async Task<string> ArchiveOperationalDataAsync(string legacyRoot, CancellationToken cancellationToken)
    {
        var archivePath = Path.Combine(_paths.ArchiveDirectory, DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss"));
        foreach (var directoryName in new[] { "data", "logs" })
        {
            var source = Path.Combine(legacyRoot, directoryName);
            if (!Directory.Exists(source)) continue;
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(legacyRoot, file);
                var destination = Path.Combine(archivePath, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using var input = File.OpenRead(file);
                // File.Create overwrites a destination file that already exists.
                await using var output = File.Create(destination);
                await input.CopyToAsync(output, cancellationToken);
            }
        }
        return archivePath;
    }

    /// <summary>
    /// The first of profile and root whose routing.&lt;name&gt; is an array wins, even if it holds
    /// no usable strings, so an empty array gives an empty list rather than the fallback.
    /// </summary>
    private static List<string> ReadRoutingLabels(JsonElement source, JsonElement root, string name, List<string> fallback)
    {
        foreach (var element in new[] { source, root })
        {
            if (element.TryGetProperty("routing", out var routing) && routing.ValueKind == JsonValueKind.Object && routing.TryGetProperty(name, out var labels) && labels.ValueKind == JsonValueKind.Array)
                return labels.EnumerateArray().Where(label => label.ValueKind == JsonValueKind.String).Select(label => label.GetString()!).Where(label => !string.IsNullOrWhiteSpace(label)).ToList();
        }
        return fallback;
    }
    /// <summary>
    /// Walks nested object properties; a missing step or a non-object along the way gives "".
    /// Numbers and booleans return their JSON text, e.g. 42 gives "42" and true gives "true", while
    /// null, arrays and objects give "".
    /// </summary>
    private static string GetString(JsonElement element, params string[] path)
    {
        foreach (var name in path)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element)) return "";
        }
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? "",
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => element.ToString(),
            _ => ""
        };
    }

    /// <summary>
    /// bool.TryParse ignores case, so "TRUE" counts as true; any integer other than 0 is true;
    /// anything else, including a default element, returns the fallback.
    /// </summary>
    private static bool GetBoolean(JsonElement element, string name, bool fallback = false)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return fallback;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
            JsonValueKind.Number when value.TryGetInt32(out var number) => number != 0,
            _ => fallback
        };
    }

    private static int GetInt32(JsonElement element, params string[] path)
        => GetNullableInt32(element, path) ?? 0;

    /// <summary>
    /// null means missing or unparsable and is kept distinct from 0. Fractions and values outside
    /// the int range fail TryGetInt32 and give null, and GetInt32 turns null into 0, which
    /// FirstPositive then skips.
    /// </summary>
    private static int? GetNullableInt32(JsonElement element, params string[] path)
    {
        foreach (var name in path)
        {
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element)) return null;
        }
        return element.ValueKind switch
        {
            JsonValueKind.Number when element.TryGetInt32(out var value) => value,
            JsonValueKind.String when int.TryParse(element.GetString(), out var value) => value,
            _ => null
        };
    }

    /// <summary>
    /// Returns a default JsonElement when there is no webhook object. The getters treat it as
    /// missing because its ValueKind is not Object.
    /// </summary>
    private static JsonElement GetWebhookElement(JsonElement source)
        => source.ValueKind == JsonValueKind.Object && source.TryGetProperty("webhook", out var webhook) && TryGetObject(webhook, out var values) ? values : default;

    private static string GetWebhookHost(JsonElement source)
    {
        if (source.ValueKind != JsonValueKind.Object || !source.TryGetProperty("webhook", out var webhook)) return "";
        if (TryGetObject(webhook, out var values)) return FirstNonEmpty(GetString(values, "url"), GetString(values, "host"));
        return webhook.ValueKind == JsonValueKind.String ? webhook.GetString() ?? "" : "";
    }

    private static string GetWebhookString(JsonElement source, string name) => GetString(GetWebhookElement(source), name);

    /// <summary>
    /// Accepts an object, or a string holding a serialized object such as "{\"port\":5001}". Clone
    /// detaches the result from the nested document, which is disposed when the try block ends.
    /// Malformed or non-object text returns false.
    /// </summary>
    private static bool TryGetObject(JsonElement value, out JsonElement objectValue)
    {
        if (value.ValueKind == JsonValueKind.Object) { objectValue = value.Clone(); return true; }
        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString();
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    using var nested = JsonDocument.Parse(text);
                    if (nested.RootElement.ValueKind == JsonValueKind.Object) { objectValue = nested.RootElement.Clone(); return true; }
                }
                catch (JsonException) { }
            }
        }
        objectValue = default;
        return false;
    }

    /// <summary>
    /// Each character other than a letter, digit, '-' or '_' becomes '-', and then edge dashes are
    /// trimmed: "Main Bar!" becomes "Main-Bar-" and then "Main-Bar".
    /// </summary>
    private static string NormalizeEnvironmentId(string value)
    {
        var sanitized = new string((value ?? "").Trim().Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '-').ToArray());
        return sanitized.Trim('-');
    }
    private static string FirstNonEmpty(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";
    /// <summary>
    /// Returns 0 when no value is positive, so callers end the list with a positive literal.
    /// </summary>
    private static int FirstPositive(params int[] values) => values.FirstOrDefault(value => value > 0);
    /// <summary>
    /// Null and negative values are skipped, but 0 is accepted.
    /// </summary>
    private static int FirstNonNegative(int? first, int? second, int fallback) => first is >= 0 ? first.Value : second is >= 0 ? second.Value : fallback;
}

public sealed record LegacyImportResult(int EnvironmentsImported, int SecretsImported, string ArchivePath);

/*
 * Holds the settings for each bar environment: its point-of-sale connection, credential
 * references, polling and send timing, webhook and routes. Resolve decides which credential path
 * the token provider and metadata client take.
 */
namespace RaldaTra.Core;

public sealed class RaldaTraConfiguration
{
    public int SchemaVersion { get; set; } = 1;
    public bool AutoUpdateEnabled { get; set; }
    public List<EnvironmentConfiguration> Environments { get; set; } = new();
}

public sealed class EnvironmentConfiguration
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Enabled { get; set; }
    public DateTimeOffset? AutoPausedAtUtc { get; set; }
    public string CloverMerchantId { get; set; } = "";
    public string CloverBaseUrl { get; set; } = "";
    /// <summary>
    /// Secret-store key for the merchant API token. In OAuth mode it also holds an access token
    /// entered before any token pair exists.
    /// </summary>
    public string CloverTokenSecretRef { get; set; } = "";
    public string CloverAuthenticationMode { get; set; } = "";
    public string CloverOAuthClientId { get; set; } = "";
    /// <summary>
    /// Secret-store key under which the OAuth access/refresh pair is kept as one JSON bundle.
    /// </summary>
    public string CloverOAuthTokenSecretRef { get; set; } = "";
    public string AutoPauseReason { get; set; } = "";
    public int PollingIntervalSeconds { get; set; } = 10;
    public int OrderLookbackMinutes { get; set; } = CloverPollingPolicy.DefaultLookbackMinutes;
    public int SendDelaySeconds { get; set; } = 5;
    public bool BootstrapWithoutSend { get; set; } = true;
    public WebhookConfiguration Webhook { get; set; } = new();
    public List<RouteConfiguration> Routes { get; set; } = new();
}

public static class CloverAuthenticationModes
{
    public const string MerchantApiToken = "merchant_api_token";
    public const string OAuth = "oauth";

    /// <summary>
    /// An exact mode string wins, and matching is case-sensitive. Any other value, including empty
    /// or "OAuth", falls back: a non-blank client ID gives "oauth" and a blank one gives
    /// "merchant_api_token". For example, an empty mode with client ID "abc" resolves to "oauth".
    /// </summary>
    public static string Resolve(EnvironmentConfiguration environment) =>
        environment.CloverAuthenticationMode switch
        {
            OAuth => OAuth,
            MerchantApiToken => MerchantApiToken,
            _ => string.IsNullOrWhiteSpace(environment.CloverOAuthClientId) ? MerchantApiToken : OAuth
        };
}

/*
 * Settings objects that the configuration store saves and loads as JSON. The computed display and
 * routing helpers carry JsonIgnore, so they never reach the file, and property initializers supply
 * defaults for anything absent from it.
 */
using System.Text.Json.Serialization;

namespace RaldaTra.Core;

public sealed class WebhookConfiguration
{
    public bool Enabled { get; set; }
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string DeliveryMode { get; set; } = DispatchDeliveryModes.RawTcp;
    public string AuthorizationSecretRef { get; set; } = "";
    public string VerificationSecretRef { get; set; } = "";
}

public sealed class RouteConfiguration
{
    [JsonIgnore]
    public string DisplayLabel => string.IsNullOrWhiteSpace(CloverLabelName) ? CloverLabelId : CloverLabelName;

    [JsonIgnore]
    public int EnabledTargetCount => Targets.Count(target => target.Enabled);

    [JsonIgnore]
    public string SourceDisplay => EffectiveRoutingSource switch
    {
        "category" => "Category",
        "tag" => "Label",
        "all" => "All items",
        "legacy_bar" => "Bar labels",
        _ => "Any"
    };

    [JsonIgnore]
    public string EffectiveRoutingSource => CloverLabelId == "*"
        && RoutingSource == RoutingSources.Automatic
        ? "legacy_bar"
        : RoutingSource;

    public string RoutingSource { get; set; } = RoutingSources.Automatic;
    public List<string> AllowedLabels { get; set; } = [];
    public List<string> DeniedLabels { get; set; } = [];
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool Enabled { get; set; } = true;
    public string CloverLabelId { get; set; } = "";
    public string? CloverLabelName { get; set; }
    public string DeliveryMode { get; set; } = DispatchDeliveryModes.RawTcp;
    public List<ApplianceTarget> Targets { get; set; } = [];
}

public sealed class ApplianceTarget
{
    /// <summary>
    /// A fresh 32-digit hex id is generated whenever a target is built without one, including when
    /// saved JSON has no id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 5000;
    public bool Enabled { get; set; } = true;
}

public sealed class DeploymentOptions
{
    public ReleaseOptions Release { get; set; } = new();
    public LicensingOptions Licensing { get; set; } = new();
    public ValidationOptions Validation { get; set; } = new();
}

public sealed class ReleaseOptions
{
    public string ManifestUrl { get; set; } = "";
    public string PublicKeyPem { get; set; } = "";
    public string PackagePublisherThumbprint { get; set; } = "";
}

public sealed class LicensingOptions
{
    public string ValidationUrl { get; set; } = "";
    public string PublicKeyPem { get; set; } = "";
}

public sealed class ValidationOptions
{
    /// <summary>
    /// Defaults of 6 hours and 14 days apply unless the saved settings override them.
    /// </summary>
    public int IntervalHours { get; set; } = 6;
    public int OfflineGraceDays { get; set; } = 14;
}

/*
 * Decides whether bar delivery may run, either from a live release and license check or, offline,
 * from the last saved validation lease. ValidateOnlineAsync is the only method that writes the
 * lease, and only when both the release version and the entitlement pass.
 * GetOfflineAuthorizationAsync reads that lease back and grants a grace window. Both methods build
 * their result through NewAuthorization.
 */
using System.Text.Json;

namespace RaldaTra.Core;

public enum DeliveryAuthorizationMode
{
    InitialSetupRequired, Active, OfflineGrace, UpdateRequired, LicenseRejected, ValidationExpired
}

public sealed partial class ValidationCoordinator
{
    private readonly LocalPaths paths; private readonly DeviceIdentityStore devices; private readonly ReleaseManifestClient releases; private readonly LicenseValidationClient licensing; private readonly ISecretStore secrets; private readonly DeploymentOptions options;
    /// <summary>
    /// Lets only one online validation run at a time, so two renewals cannot interleave their lease
    /// writes; the offline read does not take this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1,1);
    public ValidationCoordinator(LocalPaths paths, DeviceIdentityStore deviceIdentityStore, ReleaseManifestClient releaseManifestClient, LicenseValidationClient licenseValidationClient, ISecretStore secretStore, DeploymentOptions options)
    { this.paths=paths; devices=deviceIdentityStore; releases=releaseManifestClient; licensing=licenseValidationClient; secrets=secretStore; this.options=options; }

    public async Task<DeliveryAuthorization> ValidateOnlineAsync(CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancellation before the gate is acquired throws
        // without calling Release.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var manifest = await releases.GetAsync(options.Release, cancellationToken);
            // This is an exact string match, not an ordering, so a required version that is older
            // than the installed one also pauses delivery; the existing lease is left untouched.
            if (!string.Equals(manifest.RequiredVersion, VersionInfo.Current, StringComparison.OrdinalIgnoreCase))
                return NewAuthorization(DeliveryAuthorizationMode.UpdateRequired, false, "A required RaldaTra update has been published. Delivery is paused until the signed update is installed.", manifest.RequiredVersion);
            var identity = await devices.GetOrCreateAsync(cancellationToken);
            var code = await secrets.GetAsync("license.activation-code", cancellationToken);
            var entitlement = await licensing.RenewAsync(options.Licensing, identity, VersionInfo.Current, code, cancellationToken);
            // All three must hold: same device id, status "active" (case-insensitive), and an
            // expiry still in the future. Failing any one of them rejects the license without
            // overwriting the stored lease.
            if (!string.Equals(entitlement.DeviceId, identity.DeviceId, StringComparison.Ordinal) || !string.Equals(entitlement.Status, "active", StringComparison.OrdinalIgnoreCase) || entitlement.ValidUntilUtc <= DateTimeOffset.UtcNow)
                return NewAuthorization(DeliveryAuthorizationMode.LicenseRejected, false, "The RaldaTra activation is not active for this device.", manifest.RequiredVersion);
            var lease = new ValidationLease { LastSuccessfulValidationUtc = DateTimeOffset.UtcNow, RequiredVersion = manifest.RequiredVersion, Entitlement = entitlement };
            // The lease is saved only after both checks pass, and it becomes the sole input for
            // later offline decisions.
            await JsonFiles.WriteAtomicAsync(paths.LeasePath, lease, cancellationToken);
            // When LicenseValidUntilUtc is null, the date shown falls back to the entitlement's
            // ValidUntilUtc.
            return NewAuthorization(DeliveryAuthorizationMode.Active, true, entitlement.IsNonExpiring
                ? "Online validation succeeded. This license does not expire and remains subject to revocation."
                : $"Online validation succeeded. License valid through {(entitlement.LicenseValidUntilUtc ?? entitlement.ValidUntilUtc).ToLocalTime():d}.", manifest.RequiredVersion, lease);
        }
        finally { _gate.Release(); }
    }

    public async Task<DeliveryAuthorization> GetOfflineAuthorizationAsync(CancellationToken cancellationToken)
    {
        var lease = await JsonFiles.ReadAsync<ValidationLease>(paths.LeasePath, cancellationToken);
        // No lease means no online validation has ever succeeded, so the required version is
        // reported as empty.
        if (lease is null) return NewAuthorization(DeliveryAuthorizationMode.InitialSetupRequired, false, "Initial online activation and version validation are required before bar delivery can start.", "");
        if (!string.Equals(lease.RequiredVersion, VersionInfo.Current, StringComparison.OrdinalIgnoreCase))
            return NewAuthorization(DeliveryAuthorizationMode.UpdateRequired, false, "This installation is not the required validated release.", lease.RequiredVersion, lease);
        // The grace period is never shorter than one day, even when the configured days are zero
        // or negative.
        var grace = lease.LastSuccessfulValidationUtc.AddDays(Math.Max(1, options.Validation.OfflineGraceDays));
        // Delivery is allowed until the earlier of the grace end and the entitlement expiry, e.g.
        // validated at T with 14 grace days and an entitlement ending at T+5 gives T+5.
        var authorizedUntil = grace < lease.Entitlement.ValidUntilUtc ? grace : lease.Entitlement.ValidUntilUtc;
        if (DateTimeOffset.UtcNow <= authorizedUntil && string.Equals(lease.Entitlement.Status, "active", StringComparison.OrdinalIgnoreCase))
            return NewAuthorization(DeliveryAuthorizationMode.OfflineGrace, true, $"Online validation is temporarily unavailable. Delivery remains enabled until {authorizedUntil:O}.", lease.RequiredVersion, lease, authorizedUntil);
        return NewAuthorization(DeliveryAuthorizationMode.ValidationExpired, false, "The 14-day online validation window has expired. Delivery is blocked; history is retained.", lease.RequiredVersion, lease, authorizedUntil);
    }

    /// <summary>
    /// LastSuccessfulValidationUtc stays null when no lease is passed, and the grace expiry is set
    /// only on the two offline-window results.
    /// </summary>
    private static DeliveryAuthorization NewAuthorization(DeliveryAuthorizationMode mode, bool canDeliver, string message, string requiredVersion, ValidationLease? lease = null, DateTimeOffset? graceExpires = null)
        => new()
        {
            Mode = mode,
            CanDeliver = canDeliver,
            Message = message,
            RequiredVersion = requiredVersion,
            LastSuccessfulValidationUtc = lease?.LastSuccessfulValidationUtc,
            OfflineGraceExpiresUtc = graceExpires
        };
}

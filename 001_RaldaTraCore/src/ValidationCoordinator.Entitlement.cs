/*
 * The service's view of validation: ValidateNowAsync runs the online check and, when the servers
 * cannot be reached, falls back to the offline lease; a licence refusal is final. The latest
 * result is cached so that each pass of the worker reads it without asking the servers again.
 */
namespace RaldaTra.Core;

public enum EntitlementResult
{
    Valid, Accepted, Rejected, FingerprintChanged, Unavailable
}

public enum EnvironmentCloverLicenseState
{
    Valid, CloverRequired, Rejected
}

public static class EnvironmentCloverLicenseStateExtensions
{
    public static string GetMessage(this EnvironmentCloverLicenseState state) => state switch
    {
        EnvironmentCloverLicenseState.CloverRequired => "Clover delivery is paused until RaldaTra validation succeeds again.",
        EnvironmentCloverLicenseState.Rejected => "The RaldaTra licence was refused for this device.",
        _ => "The RaldaTra licence is valid."
    };
}

public sealed record EntitlementCheck(bool Valid, bool TransientFailure, string Message, DeliveryAuthorization Authorization);

public sealed record LocalReadiness(string Code, string Detail);

public sealed partial class ValidationCoordinator
{
    private DeliveryAuthorization? cached;
    private DateTimeOffset cachedAtUtc;

    public async Task<DeliveryAuthorization> ValidateNowAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        try { cached = await ValidateOnlineAsync(cancellationToken); }
        catch (LicenseRefusedException exception)
        {
            cached = NewAuthorization(DeliveryAuthorizationMode.LicenseRejected, false, exception.Message, "");
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or InvalidOperationException or System.Text.Json.JsonException or FormatException or System.Security.Cryptography.CryptographicException
                                          || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            cached = await GetOfflineAuthorizationAsync(cancellationToken);
        }
        cachedAtUtc = now;
        return cached;
    }

    /// <summary>
    /// Asks the servers again once an active result is older than the validation interval, any
    /// other result after five minutes, or at once when the desktop requested an activation.
    /// </summary>
    public async Task<EntitlementCheck> EnsureRestaurantCloverEntitlementAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        var age = cached?.Mode == DeliveryAuthorizationMode.Active ? TimeSpan.FromHours(Math.Max(1, options.Validation.IntervalHours)) : TimeSpan.FromMinutes(5);
        var authorization = cached is null || now - cachedAtUtc >= age ? await ValidateNowAsync(now, cancellationToken) : cached;
        var valid = authorization.Mode == DeliveryAuthorizationMode.Active;
        return new(valid, !valid && authorization.Mode != DeliveryAuthorizationMode.LicenseRejected, authorization.Message, authorization);
    }

    public void RequestRevalidation() => cached = null;

    public EntitlementResult GetCachedEntitlementState(DateTimeOffset now) => GetState(cached) == EntitlementResult.Accepted ? EntitlementResult.Valid : GetState(cached);

    public EntitlementResult GetState(DeliveryAuthorization? authorization) => authorization?.Mode switch
    {
        DeliveryAuthorizationMode.Active or DeliveryAuthorizationMode.OfflineGrace => EntitlementResult.Accepted,
        DeliveryAuthorizationMode.LicenseRejected => EntitlementResult.Rejected,
        _ => EntitlementResult.Unavailable
    };

    /// <summary>
    /// The licence covers the device, so every environment follows the cached device result.
    /// </summary>
    public async Task<EntitlementCheck> EnsureEnvironmentCloverLicenseAsync(EnvironmentConfiguration environment, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var check = await EnsureRestaurantCloverEntitlementAsync(now, cancellationToken);
        return check with { Valid = check.Authorization.CanDeliver, TransientFailure = !check.Authorization.CanDeliver && check.TransientFailure };
    }

    public EnvironmentCloverLicenseState GetCachedEnvironmentCloverLicenseState(DateTimeOffset now, string environmentId) => GetState(cached) switch
    {
        EntitlementResult.Accepted => EnvironmentCloverLicenseState.Valid,
        EntitlementResult.Rejected => EnvironmentCloverLicenseState.Rejected,
        _ => EnvironmentCloverLicenseState.CloverRequired
    };

    public LocalReadiness GetCachedLocalReadiness(DateTimeOffset now)
        => new(cached?.Mode.ToString() ?? "ValidationPending", cached?.Message ?? "Validation has not run yet.");

    /// <summary>
    /// Updates may be staged only within seven days of the last successful online validation.
    /// </summary>
    public bool IsStagedUpdateWithinGracePeriod(DeliveryAuthorization receipt, DateTimeOffset now)
        => receipt.LastSuccessfulValidationUtc is { } validatedUtc && now - validatedUtc <= TimeSpan.FromDays(7);
}

/*
 * The pieces behind ValidationCoordinator: the authorization it returns, the lease it saves, the
 * device identity, and the two clients that ask the release and licence servers. Both servers
 * answer with a signed envelope {"payload": base64 JSON, "signature": base64 RSA-SHA256}; an answer
 * whose signature does not verify against the configured PEM key is refused.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace RaldaTra.Core;

public sealed class DeliveryAuthorization
{
    public const string DirectAccessTokenSource = "direct_access_token";
    public DeliveryAuthorizationMode Mode { get; init; }
    public bool CanDeliver { get; init; }
    public string Message { get; init; } = "";
    public string CurrentVersion { get; init; } = VersionInfo.Current;
    public string RequiredVersion { get; init; } = "";
    public DateTimeOffset? LastSuccessfulValidationUtc { get; init; }
    public DateTimeOffset? OfflineGraceExpiresUtc { get; init; }
    public string Source { get; init; } = "";
    public string AccessToken { get; init; } = "";
}

public sealed class ValidationLease
{
    public DateTimeOffset LastSuccessfulValidationUtc { get; set; }
    public string RequiredVersion { get; set; } = "";
    public LicenseEntitlement Entitlement { get; set; } = new();
}

public sealed class LicenseEntitlement
{
    public string DeviceId { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTimeOffset ValidUntilUtc { get; set; }
    public DateTimeOffset? LicenseValidUntilUtc { get; set; }
    public bool IsNonExpiring { get; set; }
}

public sealed record DeviceIdentity(string DeviceId);

public static class VersionInfo
{
    public static string Current { get; } = typeof(VersionInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}

/// <summary>
/// Creates a random device id once and keeps it machine-protected beside the secrets, so every
/// later call on this machine returns the same id.
/// </summary>
public sealed class DeviceIdentityStore(LocalPaths paths)
{
    public async Task<DeviceIdentity> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        paths.EnsureSecureDataDirectory();
        if (File.Exists(paths.DeviceIdentityPath))
        {
            var stored = ProtectedData.Unprotect(await File.ReadAllBytesAsync(paths.DeviceIdentityPath, cancellationToken), null, DataProtectionScope.LocalMachine);
            return new DeviceIdentity(System.Text.Encoding.UTF8.GetString(stored));
        }
        var identity = new DeviceIdentity(Guid.NewGuid().ToString("N"));
        await File.WriteAllBytesAsync(paths.DeviceIdentityPath, ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(identity.DeviceId), null, DataProtectionScope.LocalMachine), cancellationToken);
        return identity;
    }
}

public sealed class RsaSignatureVerifier
{
    public T ReadSigned<T>(string body, string publicKeyPem)
    {
        using var document = JsonDocument.Parse(body);
        var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString() ?? "");
        var signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString() ?? "");
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKeyPem);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("The server's answer is not signed by the configured key.");
        return JsonSerializer.Deserialize<T>(payload, JsonFiles.Options) ?? throw new InvalidDataException("The signed answer is empty.");
    }

    /// <summary>
    /// Throws for a non-success status with the status kept, otherwise reads the signed payload.
    /// </summary>
    internal static async Task<T> ReadSignedResponseAsync<T>(RsaSignatureVerifier verifier, HttpResponseMessage response, string publicKeyPem, CancellationToken cancellationToken)
    {
        var body = response.IsSuccessStatusCode
            ? await response.Content.ReadAsStringAsync(cancellationToken)
            : await CloverHttpDiagnostics.ReadSanitizedBodyAsync(response.Content, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{response.RequestMessage?.RequestUri?.Host} refused the request with HTTP {(int)response.StatusCode}: {body}", null, response.StatusCode);
        return verifier.ReadSigned<T>(body, publicKeyPem);
    }
}

public enum ReleaseUpdateDecision
{
    NoUpdateAvailable, MustInstall, SecurityCritical, SoftwareUpdate
}

public sealed class ReleaseManifest
{
    public string Version { get; set; } = "";
    public string RequiredVersion { get; set; } = "";
    public string BuildStamp { get; set; } = "";
    public string? MinimumSafeFrom { get; set; }
    public bool SecurityCritical { get; set; }
    public string PackageUrl { get; set; } = "";
    public string PackageSha256 { get; set; } = "";

    /// <summary>
    /// The installed version is read from the marker file when it exists. The manifest's own
    /// version means nothing to do; an installed version below MinimumSafeFrom, or a manifest
    /// that makes its version the required one, must be installed.
    /// </summary>
    public ReleaseUpdateDecision GetUpdateDecision(string installedVersionPath)
    {
        var installed = File.Exists(installedVersionPath) ? File.ReadAllText(installedVersionPath).Trim() : VersionInfo.Current;
        if (string.Equals(Version, installed, StringComparison.OrdinalIgnoreCase)) return ReleaseUpdateDecision.NoUpdateAvailable;
        if (SecurityCritical) return ReleaseUpdateDecision.SecurityCritical;
        var belowMinimum = System.Version.TryParse(installed, out var current) && System.Version.TryParse(MinimumSafeFrom, out var minimum) && current < minimum;
        return belowMinimum || string.Equals(RequiredVersion, Version, StringComparison.OrdinalIgnoreCase) ? ReleaseUpdateDecision.MustInstall : ReleaseUpdateDecision.SoftwareUpdate;
    }
}

public sealed class ReleaseManifestClient(HttpClient http, RsaSignatureVerifier verifier)
{
    public async Task<ReleaseManifest> GetAsync(ReleaseOptions options, CancellationToken cancellationToken = default)
    {
        using var response = await http.GetAsync(options.ManifestUrl, cancellationToken);
        return await RsaSignatureVerifier.ReadSignedResponseAsync<ReleaseManifest>(verifier, response, options.PublicKeyPem, cancellationToken);
    }
}

public sealed class LicenseValidationClient(HttpClient http, RsaSignatureVerifier verifier)
{
    public async Task<LicenseEntitlement> RenewAsync(LicensingOptions options, DeviceIdentity identity, string version, string? activationCode, CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync(options.ValidationUrl, new { identity.DeviceId, version, activationCode }, JsonFiles.Options, cancellationToken);
        // A 4xx answer is the server's refusal, kept apart from outages so that it is not treated
        // as a reason for offline grace.
        if ((int)response.StatusCode is >= 400 and < 500)
            throw new LicenseRefusedException($"The licence server refused this device with HTTP {(int)response.StatusCode}: {await CloverHttpDiagnostics.ReadSanitizedBodyAsync(response.Content, cancellationToken)}", response.StatusCode);
        return await RsaSignatureVerifier.ReadSignedResponseAsync<LicenseEntitlement>(verifier, response, options.PublicKeyPem, cancellationToken);
    }
}

public sealed class LicenseRefusedException(string message, System.Net.HttpStatusCode statusCode)
    : HttpRequestException(message, null, statusCode);

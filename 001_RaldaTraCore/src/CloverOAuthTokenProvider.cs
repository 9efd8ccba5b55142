/*
 * Supplies access tokens per environment: either a stored merchant API token or an OAuth
 * access/refresh pair kept as JSON in the secret store. GetAccessTokenAsync returns the stored
 * access token until it is within five minutes of expiry or a refresh is forced. RefreshAsync then
 * takes a per-environment lock file, rereads the bundle and posts the refresh token to
 * oauth/v2/refresh. It saves the returned pair. SaveEnteredTokensAsync stores tokens typed by a
 * user according to the resolved mode, and refresh errors surface as CloverOAuthException with the
 * HTTP status and body.
 */
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace RaldaTra.Core;

/// <summary>
/// Both expirations are Unix seconds, compared against DateTimeOffset.UtcNow.ToUnixTimeSeconds().
/// Null means no known expiry, which NeedsRefresh treats as still valid.
/// </summary>
public sealed class CloverOAuthTokenBundle
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public long? AccessTokenExpiration { get; set; }
    public long? RefreshTokenExpiration { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

/// <summary>
/// StatusCode is null for errors raised before any HTTP call, such as a missing bundle or an
/// expired refresh token. ResponseBody is then empty.
/// </summary>
public sealed class CloverOAuthException : Exception
{
    public CloverOAuthException(string message, HttpStatusCode? statusCode = null, string responseBody = "")
        : base(message)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public HttpStatusCode? StatusCode { get; }
    public string ResponseBody { get; }
    /// <summary>
    /// A readiness code for the status snapshot: a Clover HTTP answer gives its status, an error
    /// before any HTTP call means the merchant must authorize again.
    /// </summary>
    public string Code => StatusCode is { } status ? $"clover_oauth_http_{(int)status}" : "clover_reauthorization_required";
}

public sealed class CloverAccessTokenProvider
{
    /// <summary>
    /// Copies JsonFiles.Options and adds case-insensitive property matching for reading and writing
    /// bundles.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonFiles.Options)
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _httpClient;
    private readonly ISecretStore _secretStore;
    private readonly LocalPaths _paths;

    public CloverAccessTokenProvider(HttpClient httpClient, ISecretStore secretStore, LocalPaths paths)
    {
        _httpClient = httpClient;
        _secretStore = secretStore;
        _paths = paths;
    }

    /// <summary>
    /// Merchant-token mode returns the trimmed secret or throws when it is blank. OAuth mode needs
    /// the bundle. Without a refresh token or client ID, the stored access token is returned as is,
    /// even when expired, and forceRefresh has no effect. Otherwise a refresh runs only when forced
    /// or when NeedsRefresh says so.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(
        EnvironmentConfiguration environment,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        if (CloverAuthenticationModes.Resolve(environment) == CloverAuthenticationModes.MerchantApiToken)
        {
            var token = (await _secretStore.GetAsync(environment.CloverTokenSecretRef, cancellationToken))?.Trim();
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new InvalidOperationException($"Environment '{environment.DisplayName}' has no protected Clover merchant API token.");
            }

            return token;
        }

        // In OAuth mode only the JSON bundle is consulted. An unset reference and an empty secret
        // both end up in this throw.
        var bundle = await ReadBundleAsync(environment, cancellationToken)
            ?? throw new InvalidOperationException($"Environment '{environment.DisplayName}' has no protected Clover OAuth token pair.");
        if (string.IsNullOrWhiteSpace(bundle.RefreshToken) || string.IsNullOrWhiteSpace(environment.CloverOAuthClientId))
        {
            if (string.IsNullOrWhiteSpace(bundle.AccessToken))
            {
                throw new InvalidOperationException($"Environment '{environment.DisplayName}' has no usable Clover OAuth access token.");
            }

            return bundle.AccessToken.Trim();
        }

        // This proactive check avoids taking the lock file on every call while the token is still
        // fresh.
        if (!forceRefresh && !NeedsRefresh(bundle))
        {
            return bundle.AccessToken.Trim();
        }

        return await RefreshAsync(environment, bundle, forceRefresh, cancellationToken);
    }

    /// <summary>
    /// Mirrors the conditions under which GetAccessTokenAsync can actually refresh, so callers only
    /// force a refresh on a 401 when it can change the token. A corrupt bundle makes this throw
    /// InvalidDataException.
    /// </summary>
    public async Task<bool> HasRefreshableOAuthAsync(
        EnvironmentConfiguration environment,
        CancellationToken cancellationToken = default)
    {
        if (CloverAuthenticationModes.Resolve(environment) != CloverAuthenticationModes.OAuth)
        {
            return false;
        }

        var bundle = await ReadBundleAsync(environment, cancellationToken);
        return bundle is not null
            && !string.IsNullOrWhiteSpace(bundle.RefreshToken)
            && !string.IsNullOrWhiteSpace(environment.CloverOAuthClientId);
    }

    /// <summary>
    /// Inputs are trimmed, and null or blank means "not entered". In merchant-token mode a refresh
    /// token is rejected. A blank access token leaves the stored one unchanged.
    /// </summary>
    public async Task SaveEnteredTokensAsync(
        EnvironmentConfiguration environment,
        string? enteredAccessToken,
        string? enteredRefreshToken,
        CancellationToken cancellationToken = default)
    {
        var access = enteredAccessToken?.Trim() ?? "";
        var refresh = enteredRefreshToken?.Trim() ?? "";
        if (CloverAuthenticationModes.Resolve(environment) == CloverAuthenticationModes.MerchantApiToken)
        {
            if (refresh.Length > 0)
            {
                throw new InvalidOperationException("A refresh token can only be stored when OAuth authentication is selected.");
            }

            if (access.Length > 0)
            {
                await _secretStore.SetAsync(environment.CloverTokenSecretRef, access, cancellationToken);
            }

            return;
        }

        var existing = await ReadBundleAsync(environment, cancellationToken);
        // Entering a refresh token replaces the whole bundle and drops any stored expirations. A
        // missing access token is taken first from the existing bundle, then from the
        // merchant-token reference.
        if (refresh.Length > 0)
        {
            if (string.IsNullOrWhiteSpace(environment.CloverOAuthClientId))
            {
                throw new InvalidOperationException("Clover Client ID is required when a refresh token is entered.");
            }

            if (access.Length == 0)
            {
                access = existing?.AccessToken?.Trim()
                    ?? (await _secretStore.GetAsync(environment.CloverTokenSecretRef, cancellationToken))?.Trim()
                    ?? "";
            }

            if (access.Length == 0)
            {
                throw new InvalidOperationException("Enter the OAuth access token together with the first refresh token.");
            }

            await WriteBundleAsync(
                environment,
                new CloverOAuthTokenBundle
                {
                    AccessToken = access,
                    RefreshToken = refresh,
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                },
                cancellationToken);
            return;
        }

        // A blank access token with no refresh token changes nothing.
        if (access.Length == 0)
        {
            return;
        }

        // A new access token keeps the stored refresh token and its expiry. The access expiry is
        // cleared because it is unknown for a typed token, so NeedsRefresh will not refresh it
        // until it expires unnoticed or a 401 forces a refresh.
        if (existing is not null)
        {
            existing.AccessToken = access;
            existing.AccessTokenExpiration = null;
            existing.UpdatedAtUtc = DateTimeOffset.UtcNow;
            await WriteBundleAsync(environment, existing, cancellationToken);
            return;
        }

        // With no bundle yet, the access token goes under the merchant-token reference. The first
        // refresh-token entry can pick it up from there.
        await _secretStore.SetAsync(environment.CloverTokenSecretRef, access, cancellationToken);
    }

    /// <summary>
    /// Double-checked refresh: the bundle read before locking is compared with the one read under
    /// the lock, so concurrent callers do not each spend the refresh token.
    /// </summary>
    private async Task<string> RefreshAsync(
        EnvironmentConfiguration environment,
        CloverOAuthTokenBundle initial,
        bool forceRefresh,
        CancellationToken cancellationToken)
    {
        // The lock is held until the method returns, including while the new bundle is written.
        // Only one holder per environment refreshes at a time.
        await using var refreshLock = await AcquireRefreshLockAsync(environment.Id, cancellationToken);
        var current = await ReadBundleAsync(environment, cancellationToken)
            ?? throw new CloverOAuthException("The protected Clover OAuth token pair is missing.");
        // A different stored refresh token means another holder already wrote a new pair while
        // this call waited. Its access token is returned, even for a forced refresh.
        if (!string.Equals(current.RefreshToken, initial.RefreshToken, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(current.AccessToken))
        {
            return current.AccessToken.Trim();
        }

        // Another holder may have refreshed without changing the refresh token, so freshness is
        // checked again under the lock.
        if (!forceRefresh && !NeedsRefresh(current))
        {
            return current.AccessToken.Trim();
        }

        // An expired refresh token fails before any request. For example, expiry 1,000,000 with
        // the current time at 1,000,001 seconds throws here.
        if (current.RefreshTokenExpiration is { } refreshExpiry
            && refreshExpiry <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            throw new CloverOAuthException("The Clover refresh token has expired. Reconnect the production merchant through Clover OAuth.");
        }

        var uri = new Uri(
            new Uri(environment.CloverBaseUrl.TrimEnd('/') + "/"),
            "oauth/v2/refresh");
        // The body is JSON with only client_id and refresh_token.
        using var response = await _httpClient.PostAsJsonAsync(
            uri,
            new
            {
                client_id = environment.CloverOAuthClientId.Trim(),
                refresh_token = current.RefreshToken.Trim()
            },
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // Both current tokens are passed along with the error body read.
            var responseBody = await CloverHttpDiagnostics.ReadSanitizedBodyAsync(
                response.Content,
                cancellationToken,
                current.AccessToken,
                current.RefreshToken);
            // A 401 gets a reconnect message, and any other status reports its numeric code. Both
            // keep the status and body for the caller.
            throw new CloverOAuthException(
                response.StatusCode == HttpStatusCode.Unauthorized
                    ? "Clover rejected the refresh token. Reconnect the merchant and enter a new OAuth access/refresh token pair."
                    : $"Clover OAuth refresh returned HTTP {(int)response.StatusCode}.",
                response.StatusCode,
                responseBody);
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var root = document.RootElement;
        // Both tokens are required. If either is missing or blank, this throws before saving, and
        // the stored bundle stays as it was.
        var accessToken = root.TryGetProperty("access_token", out var accessElement) ? accessElement.GetString()?.Trim() : null;
        var refreshToken = root.TryGetProperty("refresh_token", out var refreshElement) ? refreshElement.GetString()?.Trim() : null;
        if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new CloverOAuthException("Clover returned an incomplete OAuth token pair.");
        }

        // Missing or non-integer expiration fields become null. NeedsRefresh then treats the new
        // token as having no known expiry.
        var updated = new CloverOAuthTokenBundle
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            AccessTokenExpiration = ReadUnix(root, "access_token_expiration"),
            RefreshTokenExpiration = ReadUnix(root, "refresh_token_expiration"),
            UpdatedAtUtc = DateTimeOffset.UtcNow
        };
        // The save happens while the lock is still held, so a waiting caller's reread sees the new
        // pair.
        await WriteBundleAsync(environment, updated, cancellationToken);
        return updated.AccessToken;
    }

    /// <summary>
    /// Returns null when the reference is unset or the secret is blank. Malformed JSON throws
    /// InvalidDataException instead of being treated as absent. A stored JSON literal null also
    /// yields null.
    /// </summary>
    private async Task<CloverOAuthTokenBundle?> ReadBundleAsync(
        EnvironmentConfiguration environment,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(environment.CloverOAuthTokenSecretRef))
        {
            return null;
        }

        var json = await _secretStore.GetAsync(environment.CloverOAuthTokenSecretRef, cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<CloverOAuthTokenBundle>(json, JsonOptions);
        }
        catch (JsonException)
        {
            throw new InvalidDataException("The protected Clover OAuth token pair is invalid.");
        }
    }

    /// <summary>
    /// Throws when the bundle reference is unset, rather than skipping the save.
    /// </summary>
    private Task WriteBundleAsync(
        EnvironmentConfiguration environment,
        CloverOAuthTokenBundle bundle,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(environment.CloverOAuthTokenSecretRef))
        {
            throw new InvalidOperationException("The Clover OAuth token reference is not configured.");
        }

        return _secretStore.SetAsync(
            environment.CloverOAuthTokenSecretRef,
            JsonSerializer.Serialize(bundle, JsonOptions),
            cancellationToken);
    }

    /// <summary>
    /// Opening the file with FileShare.None acts as a cross-process lock, released when the caller
    /// disposes the stream. The file is left on disk. Attempts run 250 ms apart, so up to 79 waits,
    /// about 20 seconds.
    /// </summary>
    private async Task<FileStream> AcquireRefreshLockAsync(
        string environmentId,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_paths.DataDirectory);
        // Characters other than letters, digits, '-' and '_' become '_', so "bar one/2" maps to
        // oauth-bar_one_2.lock.
        var safeId = string.Concat(environmentId.Select(character =>
            char.IsLetterOrDigit(character) || character == '-' || character == '_' ? character : '_'));
        var lockPath = Path.Combine(_paths.DataDirectory, $"oauth-{safeId}.lock");
        for (var attempt = 0; attempt < 80; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    options: FileOptions.Asynchronous);
            }
            catch (IOException) when (attempt < 79)
            {
                await Task.Delay(250, cancellationToken);
            }
        }

        throw new TimeoutException("Timed out waiting for another RaldaTra process to finish refreshing the Clover token.");
    }

    /// <summary>
    /// A blank access token always needs a refresh. Otherwise a refresh is needed only with a known
    /// expiry within the next five minutes. For example, at 1,000,000 seconds an expiry of
    /// 1,000,200 is at or before 1,000,300, so it returns true.
    /// </summary>
    private static bool NeedsRefresh(CloverOAuthTokenBundle bundle)
    {
        if (string.IsNullOrWhiteSpace(bundle.AccessToken))
        {
            return true;
        }

        return bundle.AccessTokenExpiration is { } expiresAt
            && expiresAt <= DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds();
    }

    /// <summary>
    /// Returns the value only when it is a JSON number that fits in a long integer. Strings, nulls,
    /// fractions and absent properties give null.
    /// </summary>
    private static long? ReadUnix(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var seconds)
            ? seconds
            : null;
    }
}

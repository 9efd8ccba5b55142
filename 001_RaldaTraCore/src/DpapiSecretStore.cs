/*
 * Keeps every secret in one name-to-value JSON map, encrypted as a whole with Windows DPAPI at
 * machine scope, so any account on that machine can decrypt it and another machine cannot. Each
 * get reads and decrypts the whole file, and each set also re-encrypts and rewrites it. The
 * semaphore serializes these read-modify-write cycles only within one instance.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RaldaTra.Core;

public sealed class DpapiSecretStore(LocalPaths paths) : ISecretStore
{
    private readonly LocalPaths _paths = paths;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task SetAsync(string name, string value, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var values = await ReadValuesAsync(cancellationToken);
            values[name] = value;
            await WriteValuesAsync(values, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    public async Task<string?> GetAsync(string name, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var values = await ReadValuesAsync(cancellationToken);
            return values.GetValueOrDefault(name);
        }
        finally { _gate.Release(); }
    }

    private async Task<Dictionary<string, string>> ReadValuesAsync(CancellationToken cancellationToken)
    {
        _paths.EnsureSecureDataDirectory();
        if (!File.Exists(_paths.SecretsPath)) return new(StringComparer.Ordinal);
        var encrypted = await File.ReadAllBytesAsync(_paths.SecretsPath, cancellationToken);
        // Unprotect throws CryptographicException when the file was protected on another machine
        // or has been altered.
        var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(decrypted, JsonFiles.Options) ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    private async Task WriteValuesAsync(Dictionary<string, string> values, CancellationToken cancellationToken)
    {
        _paths.EnsureSecureDataDirectory();
        var plainText = JsonSerializer.SerializeToUtf8Bytes(values, JsonFiles.Options);
        var encrypted = ProtectedData.Protect(plainText, null, DataProtectionScope.LocalMachine);
        // Writing to a uniquely named temporary file and then moving it over the target leaves the
        // previous file in place if the write fails partway.
        var temporaryPath = $"{_paths.SecretsPath}.{Guid.NewGuid():N}.tmp";
        await File.WriteAllBytesAsync(temporaryPath, encrypted, cancellationToken);
        File.Move(temporaryPath, _paths.SecretsPath, overwrite: true);
    }
}

/*
 * Resolves every on-disk location the service uses from one root, which defaults to a folder under
 * the machine-wide application data directory. The main folders are created up front so later
 * writes do not fail on a missing directory.
 */
namespace RaldaTra.Core;

public sealed class LocalPaths
{
    public LocalPaths(string? root = null)
    {
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Garvavio Softwares", "RaldaTra");
        // The private data folder is not created here; EnsureSecureDataDirectory has to run before
        // the secrets or device files are written.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(ArchiveDirectory);
        Directory.CreateDirectory(UpdateDirectory);
    }

    public string Root { get; }
    /// <summary>
    /// These properties only combine strings, so each read recomputes the path and touches no disk.
    /// </summary>
    public string LogsDirectory => Path.Combine(Root, "logs");
    public string DataDirectory => Path.Combine(Root, "data");
    public string SecureDataDirectory => Path.Combine(DataDirectory, "private");
    public string ArchiveDirectory => Path.Combine(Root, "legacy");
    public string UpdateDirectory => Path.Combine(Root, "updates");
    public string ConfigurationPath => Path.Combine(Root, "settings.json");
    public string SecretsPath => Path.Combine(SecureDataDirectory, "secrets.dat");
    public string DeviceIdentityPath => Path.Combine(SecureDataDirectory, "device.dat");
    public string LeasePath => Path.Combine(DataDirectory, "validation-lease.json");
    public string StatusPath => Path.Combine(DataDirectory, "status.json");
    public string UpdateStatusPath => Path.Combine(DataDirectory, "update-status.json");
    public string ActivityLogPath => Path.Combine(LogsDirectory, "raldatra.log");
    public string GetAppMsiPath() => Path.Combine(UpdateDirectory, "RaldaTra.msi");

    public string ActivationRequestPath => Path.Combine(DataDirectory, "activation-request.flag");
    public string UpdateCheckRequestPath => Path.Combine(DataDirectory, "update-check-request.flag");
    public string EnvironmentStatePath(string environmentId) => Path.Combine(DataDirectory, "environment-" + SafeFileName(environmentId) + ".json");
    public string EnvironmentHistoryPath(string environmentId) => Path.Combine(LogsDirectory, "history-" + SafeFileName(environmentId) + ".jsonl");
    /// <summary>
    /// Replaces each character that is invalid in a file name with an underscore, so an id like
    /// "east/1" gives "environment-east_1.json".
    /// </summary>
    private static string SafeFileName(string value) => string.Concat(value.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
    public void EnsureSecureDataDirectory() => WindowsStorageSecurity.EnsureServiceOnlyDirectory(SecureDataDirectory);
}

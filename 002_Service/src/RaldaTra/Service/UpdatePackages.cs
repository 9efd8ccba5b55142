/*
 * Stages a signed release's MSI package for installation and launches the installer. The stager
 * downloads the manifest's package, refuses it unless its SHA-256 matches the signed manifest and
 * keeps it at LocalPaths.GetAppMsiPath(); the launcher hands it to Windows Installer. Each step is
 * published through the update progress store that the desktop reads.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using RaldaTra.Core;

namespace RaldaTra.Service;

public sealed record StagedUpdate(bool Staged, string Message);

public sealed class UpdatePackageStager(HttpClient http, LocalPaths paths, UpdateProgressStore progress)
{
    public async Task<StagedUpdate> StageUpdateToPendingAsync(ReleaseManifest manifest, string accessToken, string operationLabel, bool securityCritical, CancellationToken cancellationToken)
    {
        await progress.WriteAsync(UpdateStages.Downloading, $"Downloading RaldaTra {manifest.Version}…", cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Get, manifest.PackageUrl);
        if (!string.IsNullOrWhiteSpace(accessToken)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await http.SendAsync(request, cancellationToken);
        var package = response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(cancellationToken) : [];
        if (!response.IsSuccessStatusCode || !string.Equals(Convert.ToHexString(SHA256.HashData(package)), manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            var failure = $"The update package for {manifest.Version} was not staged: it could not be downloaded or does not match the signed manifest.";
            await progress.WriteAsync(UpdateStages.Failed, failure, cancellationToken);
            return new(false, failure);
        }
        var temporaryPath = paths.GetAppMsiPath() + ".download";
        await File.WriteAllBytesAsync(temporaryPath, package, cancellationToken);
        File.Move(temporaryPath, paths.GetAppMsiPath(), overwrite: true);
        await progress.WriteAsync(securityCritical ? UpdateStages.RestartCountdown : UpdateStages.Preparing, operationLabel, cancellationToken, securityCritical ? 0 : null);
        return new(true, operationLabel);
    }
}

public sealed class UpdateApplicationLauncher(LocalPaths paths, UpdateProgressStore progress, ActivityLog activityLog)
{
    /// <summary>
    /// Windows Installer replaces the service, which stops this process; elsewhere there is no
    /// installer to run and the staged package stays in place.
    /// </summary>
    public async Task LaunchAsync(CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows())
        {
            await progress.WriteAsync(UpdateStages.Failed, "The staged update needs Windows Installer; it was left at " + paths.GetAppMsiPath(), cancellationToken);
            return;
        }
        await progress.WriteAsync(UpdateStages.Installing, "Installing the RaldaTra update…", cancellationToken);
        activityLog.WriteInformation("Launching Windows Installer for the staged update.");
        Process.Start(new ProcessStartInfo("msiexec.exe", $"/i \"{paths.GetAppMsiPath()}\" /qn /norestart") { UseShellExecute = false });
    }
}

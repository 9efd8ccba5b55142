/*
 * Checks that the worker picks up the activation and update-check request files while every HTTP
 * call fails, removes both files, reports the update as Failed and records a status that still
 * needs initial setup and cannot deliver. All services share one set of paths and one offline
 * client, and the test polls the same progress store the worker writes to.
 */
using RaldaTra.Core;
using RaldaTra.Service;
using Xunit;

namespace RaldaTra.Tests;

public class WorkerTests
{
    [Fact]
    public async Task DesktopRequestFilesAreConsumedAndTheUpdateCheckIsAnswered()
    {
        var site = new TestSite();
        var paths = site.Paths;
        // Every request through this client throws, so each network step fails instead of reaching
        // a server.
        var offline = new HttpClient(new Answers(_ => throw new HttpRequestException("no network")));
        var verifier = new RsaSignatureVerifier();
        var options = new DeploymentOptions();
        var progress = new UpdateProgressStore(paths);
        var log = new ActivityLog(paths);
        var worker = new RaldaTraWorker(
            new ValidationCoordinator(paths, new DeviceIdentityStore(paths), new ReleaseManifestClient(offline, verifier), new LicenseValidationClient(offline, verifier), site.Secrets, options),
            new ConfigurationStore(paths), new StatusSnapshotStore(paths), progress, log, new ReleaseManifestClient(offline, verifier),
            new UpdatePackageStager(offline, paths, progress), new UpdateApplicationLauncher(paths, progress, log),
            new CloverDispatchEngine(offline, paths, new CloverAccessTokenProvider(offline, site.Secrets, paths), new ApplianceClient(new PrinterReceiptBuilder()), log),
            paths, options);
        // Both request files are written before the worker starts, so they already exist when it
        // begins running.
        await File.WriteAllTextAsync(paths.ActivationRequestPath, DateTimeOffset.UtcNow.ToString("O"));
        await File.WriteAllTextAsync(paths.UpdateCheckRequestPath, DateTimeOffset.UtcNow.ToString("O"));

        await worker.StartAsync(CancellationToken.None);
        UpdateProgressSnapshot? answer = null;
        // Polls every 100 ms for up to 300 tries, about 30 seconds, and stops early once the stage
        // reads Failed.
        for (var wait = 0; wait < 300 && answer?.Stage != UpdateStages.Failed; wait++)
        {
            await Task.Delay(100);
            // An IOException from reading while the worker writes is ignored, and the read is
            // tried again on the next pass.
            try { answer = await progress.ReadAsync(); } catch (IOException) { }
        }
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal(UpdateStages.Failed, answer?.Stage);
        Assert.False(File.Exists(paths.ActivationRequestPath) || File.Exists(paths.UpdateCheckRequestPath));
        var status = await JsonFiles.ReadAsync<ServiceStatusSnapshot>(paths.StatusPath);
        Assert.Equal((DeliveryAuthorizationMode.InitialSetupRequired, false), (status!.Authorization.Mode, status.Authorization.CanDeliver));
    }
}

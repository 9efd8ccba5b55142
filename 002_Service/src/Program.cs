/*
 * Builds the service host and registers the shared stores, clients and coordinators, then runs in
 * one of two modes. With exactly the arguments --import-legacy and a path, it builds the host only
 * to run the legacy importer, prints the counts and archive path, and exits. Otherwise it adds the
 * background worker and runs until the host is stopped.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RaldaTra.Core;
using RaldaTra.Service;

var builder = Host.CreateApplicationBuilder(args);
// Rooting configuration at AppContext.BaseDirectory makes appsettings.json resolve beside the
// executable, whatever the working directory is. The file is optional, so a missing file leaves
// every bound option at its default. Environment variables and command-line settings are added
// again after it, so they still override the file.
builder.Configuration
    .SetBasePath(AppContext.BaseDirectory)
    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
    .AddEnvironmentVariables()
    .AddCommandLine(args);

var deploymentOptions = new DeploymentOptions();
// DeploymentOptions is bound once into a plain instance and registered as that object, so a later
// reload of appsettings.json does not change the values its consumers see.
builder.Configuration.Bind(deploymentOptions);
builder.Services.AddSingleton(deploymentOptions);
builder.Services.AddSingleton(_ => new LocalPaths(builder.Configuration["DataRoot"]));
builder.Services.AddSingleton<ConfigurationStore>();
builder.Services.AddSingleton<ISecretStore, DpapiSecretStore>();
builder.Services.AddSingleton<LegacyImporter>();
builder.Services.AddSingleton<DeviceIdentityStore>();
builder.Services.AddSingleton<RsaSignatureVerifier>();
builder.Services.AddSingleton<StatusSnapshotStore>();
builder.Services.AddSingleton<UpdateProgressStore>();
builder.Services.AddSingleton<ActivityLog>();
builder.Services.AddSingleton<PrinterReceiptBuilder>();
builder.Services.AddSingleton<ApplianceClient>();
builder.Services.AddHttpClient<ReleaseManifestClient>(client => client.Timeout = TimeSpan.FromSeconds(20));
builder.Services.AddHttpClient<LicenseValidationClient>(client => client.Timeout = TimeSpan.FromSeconds(20));
builder.Services.AddHttpClient<UpdatePackageStager>(client => client.Timeout = TimeSpan.FromMinutes(5));
builder.Services.AddHttpClient<CloverAccessTokenProvider>(client => client.Timeout = TimeSpan.FromSeconds(20));
builder.Services.AddHttpClient<CloverDispatchEngine>(client => client.Timeout = TimeSpan.FromSeconds(30));
builder.Services.AddSingleton<ValidationCoordinator>();
builder.Services.AddSingleton<UpdateApplicationLauncher>();
builder.Services.AddWindowsService(options => options.ServiceName = "GarvavioRaldaTra");

// The worker is only registered in the else branch, so the import path never starts polling. A
// relative path in args[1] is resolved against the current directory.
if (args.Length == 2 && string.Equals(args[0], "--import-legacy", StringComparison.OrdinalIgnoreCase))
{
    using (var migrationHost = builder.Build())
    {
        var importResult = await migrationHost.Services.GetRequiredService<LegacyImporter>()
            .ImportAsync(Path.GetFullPath(args[1]), CancellationToken.None);
        Console.WriteLine($"Imported {importResult.EnvironmentsImported} environments and {importResult.SecretsImported} protected secrets.");
        Console.WriteLine("Archived legacy operational data at: " + importResult.ArchivePath);
    }
}
else
{
    builder.Services.AddHostedService<RaldaTraWorker>();
    await builder.Build().RunAsync();
}

/*
 * Builds an old-style folder holding config.json and a data directory, then runs LegacyImporter
 * against it. The result must contain one environment per profile. Each environment gets a token
 * secret, taken from the profile or from the root token. A route is created only where a webhook
 * exists. The data is archived. A folder without config.json must be rejected.
 */
using RaldaTra.Core;
using Xunit;

namespace RaldaTra.Tests;

public class LegacyImportTests
{
    private readonly TestSite site = new();
    /// <summary>
    /// A new Guid folder under the temp path keeps each test instance's legacy files apart.
    /// </summary>
    private readonly string legacy = Path.Combine(Path.GetTempPath(), "raldatra-tests", Guid.NewGuid().ToString("N"));

    private LegacyImporter Importer() => new(site.Paths, new ConfigurationStore(site.Paths), site.Secrets);

    [Fact]
    public async Task ImportBuildsEnvironmentsSecretsRoutesAndArchivesData()
    {
        Directory.CreateDirectory(Path.Combine(legacy, "data"));
        await File.WriteAllTextAsync(Path.Combine(legacy, "data", "queue.json"), "[]");
        // Bar has no token of its own and must receive the root token, and its webhook must become
        // its route; Sandbox brings its own token and has no webhook.
        await File.WriteAllTextAsync(Path.Combine(legacy, "config.json"), """
            {"app":{"env":"Bar"},"clover_merchant_token":"root-token",
             "profiles":{"Bar":{"clover_merchant_id":"M1","webhook":{"host":"bar-printer","port":9100}},
                         "Sandbox":{"clover_merchant_id":"M2","clover_merchant_token":"sandbox-token"}}}
            """);

        var result = await Importer().ImportAsync(legacy);

        Assert.Equal((2, 2), (result.EnvironmentsImported, result.SecretsImported));
        Assert.True(File.Exists(Path.Combine(result.ArchivePath, "data", "queue.json")));
        var environments = (await new ConfigurationStore(site.Paths).LoadAsync()).Environments;
        var bar = environments.Single(environment => environment.Id == "Bar");
        // Bar, named in app.env, comes out enabled with the production Clover URL.
        Assert.Equal((true, "https://api.clover.com"), (bar.Enabled, bar.CloverBaseUrl));
        Assert.Equal("root-token", await site.Secrets.GetAsync(bar.CloverTokenSecretRef));
        var route = bar.Routes.Single();
        Assert.Equal(("legacy_bar", "bar-printer", 9100), (route.EffectiveRoutingSource, route.Targets.Single().Host, route.Targets.Single().Port));
        var sandbox = environments.Single(environment => environment.Id == "Sandbox");
        // Sandbox comes out disabled on the sandbox Clover URL, and it has no routes because it
        // has no webhook.
        Assert.Equal((false, "https://apisandbox.dev.clover.com", 0), (sandbox.Enabled, sandbox.CloverBaseUrl, sandbox.Routes.Count));
    }

    [Fact]
    public async Task FolderWithoutConfigThrows()
    {
        Directory.CreateDirectory(legacy);
        await Assert.ThrowsAsync<FileNotFoundException>(() => Importer().ImportAsync(legacy));
    }
}

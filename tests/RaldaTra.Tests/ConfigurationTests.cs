/*
 * Saves one environment with one route through ConfigurationStore, loads it back, and then checks
 * that AutoPauseEnvironmentAsync disables and stamps only an environment the saved configuration
 * contains.
 */
using RaldaTra.Core;
using Xunit;

namespace RaldaTra.Tests;

public class ConfigurationTests
{
    private readonly TestSite site = new();

    [Fact]
    public async Task SavedSettingsLoadBackAndAutoPauseStopsAKnownEnvironmentOnly()
    {
        var store = new ConfigurationStore(site.Paths);
        site.Environment.Routes.Add(new RouteConfiguration { Id = "r1", CloverLabelId = "T1", Targets = [new ApplianceTarget { Host = "bar-printer", Port = 9100 }] });
        await store.SaveAsync(new RaldaTraConfiguration { Environments = [site.Environment] });

        var loaded = (await store.LoadAsync()).Environments.Single();
        Assert.Equal(("M1", "bar-printer", 9100), (loaded.CloverMerchantId, loaded.Routes.Single().Targets.Single().Host, loaded.Routes.Single().Targets.Single().Port));

        // True for "BAR", which names the site's environment, and false for "kitchen", which no
        // saved environment has; the reload below shows that the pause was written to disk.
        Assert.True(await store.AutoPauseEnvironmentAsync("BAR", "Clover token revoked"));
        Assert.False(await store.AutoPauseEnvironmentAsync("kitchen", "Clover token revoked"));
        var paused = (await store.LoadAsync()).Environments.Single();
        Assert.Equal((false, "Clover token revoked"), (paused.Enabled, paused.AutoPauseReason));
        Assert.NotNull(paused.AutoPausedAtUtc);
    }
}

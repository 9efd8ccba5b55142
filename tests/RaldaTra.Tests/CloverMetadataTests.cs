/*
 * Runs CloverMetadataClient and CloverAccessTokenProvider against the TestSite's Clover handler to
 * check three things: how a connection test reports success, a rejected token and a timeout, how
 * routing labels are built, and how an OAuth refresh saves the token pair it receives.
 */
using System.Net;
using RaldaTra.Core;
using Xunit;

namespace RaldaTra.Tests;

public class CloverMetadataTests
{
    private readonly TestSite site = new();

    public CloverMetadataTests()
    {
        // Each test gets a fresh TestSite, so these canned answers cover only the merchant M1
        // paths that the tests call.
        site.Clover.Answers["/v3/merchants/M1/orders"] = """{"elements":[]}""";
        site.Clover.Answers["/v3/merchants/M1/tags"] = """{"elements":[{"id":"T1","name":"Bar"},{"id":"T2","name":""}]}""";
        site.Clover.Answers["/v3/merchants/M1/categories"] = """{"elements":[{"id":"C1","name":"Drinks"}]}""";
    }

    private async Task<CloverMetadataClient> ClientAsync() => new(new HttpClient(site.Clover), await site.TokensAsync());

    [Fact]
    public async Task ConnectionTestPassesAndLabelsComeFromTagsAndCategories()
    {
        var client = await ClientAsync();

        Assert.True((await client.TestConnectionAsync(site.Environment)).Success);
        // Tag T2 has an empty name and does not appear among the expected labels, and tags come
        // before categories, each shown with its kind after the name.
        Assert.Equal(["Bar · Item label", "Drinks · Category"], (await client.GetRoutingLabelsAsync(site.Environment)).Select(label => label.DisplayText));
    }

    [Fact]
    public async Task RejectedTokenFailsTheTestWith401AndLabelsThrow()
    {
        var client = await ClientAsync();
        // The stored token is overwritten after the client is built, so the client must read the
        // secret on each call rather than keep the first value.
        await site.Secrets.SetAsync(site.Environment.CloverTokenSecretRef, "revoked-token");

        var result = await client.TestConnectionAsync(site.Environment);

        Assert.Equal((false, 401), (result.Success, result.HttpStatusCode));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetRoutingLabelsAsync(site.Environment));
    }

    [Fact]
    public async Task TimedOutRequestFailsTheTestAndLabelsThrow()
    {
        // The Unanswered handler never replies, so the 100 ms client timeout has to surface as a
        // failed test and as InvalidOperationException rather than some other exception.
        var client = new CloverMetadataClient(new HttpClient(new Unanswered()) { Timeout = TimeSpan.FromMilliseconds(100) }, await site.TokensAsync());

        Assert.False((await client.TestConnectionAsync(site.Environment)).Success);
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetRoutingLabelsAsync(site.Environment));
    }

    [Fact]
    public async Task RefreshSavesTheNewPairWhenExpirationsAreNotNumbers()
    {
        site.Environment.CloverOAuthClientId = "client";
        site.Environment.CloverOAuthTokenSecretRef = "clover.bar.oauth";
        await site.Secrets.SetAsync("clover.bar.oauth", """{"accessToken":"old","refreshToken":"r1"}""");
        // The expiration fields arrive as a quoted number and a null; the refresh must still
        // succeed and store refresh token r2 under the OAuth secret.
        var tokens = new CloverAccessTokenProvider(new HttpClient(new Answers(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("""{"access_token":"new","refresh_token":"r2","access_token_expiration":"1900000000","refresh_token_expiration":null}""")
        })), site.Secrets, site.Paths);

        Assert.Equal("new", await tokens.GetAccessTokenAsync(site.Environment, forceRefresh: true));
        Assert.Contains("\"r2\"", await site.Secrets.GetAsync("clover.bar.oauth"));
    }
}

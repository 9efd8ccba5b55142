using RaldaTra.Core;
using Xunit;

namespace RaldaTra.Tests;

public class CloverMetadataTests
{
    private readonly TestSite site = new();

    public CloverMetadataTests()
    {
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
        Assert.Equal(["Bar · Item label", "Drinks · Category"], (await client.GetRoutingLabelsAsync(site.Environment)).Select(label => label.DisplayText));
    }

    [Fact]
    public async Task RejectedTokenFailsTheTestWith401AndLabelsThrow()
    {
        var client = await ClientAsync();
        await site.Secrets.SetAsync(site.Environment.CloverTokenSecretRef, "revoked-token");

        var result = await client.TestConnectionAsync(site.Environment);

        Assert.Equal((false, 401), (result.Success, result.HttpStatusCode));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetRoutingLabelsAsync(site.Environment));
    }
}

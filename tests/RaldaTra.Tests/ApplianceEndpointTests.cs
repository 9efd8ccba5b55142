using RaldaTra.Core;
using Xunit;

namespace RaldaTra.Tests;

public class ApplianceEndpointTests
{
    [Fact]
    public void RouteEndpointsCompareWithoutCaseOrSpaces() =>
        Assert.Equal(ApplianceEndpoint.Key("BAR-1 ", 9100), ApplianceEndpoint.Key("bar-1", 9100));
}

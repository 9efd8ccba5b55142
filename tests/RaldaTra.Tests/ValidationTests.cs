using System.Net;
using System.Security.Cryptography;
using System.Text;
using RaldaTra.Core;
using Xunit;

namespace RaldaTra.Tests;

/// <summary>
/// The release server signs its manifest with the key the run configures; the licence server
/// refuses every device, so no test here gets past the licence check.
/// </summary>
public class ValidationTests
{
    private readonly TestSite site = new();
    private readonly RSA releaseKey = RSA.Create(2048);
    private readonly DeploymentOptions options = new();
    private Func<HttpResponseMessage> manifestAnswer = () => throw new HttpRequestException("release server unreachable");
    private bool licenceAsked;

    public ValidationTests()
    {
        options.Release = new ReleaseOptions { ManifestUrl = "http://release.test/manifest.json", PublicKeyPem = releaseKey.ExportSubjectPublicKeyInfoPem() };
        options.Licensing = new LicensingOptions { ValidationUrl = "http://licence.test/validate", PublicKeyPem = releaseKey.ExportSubjectPublicKeyInfoPem() };
    }

    private void PublishManifest(string requiredVersion, RSA signer)
    {
        var payload = Encoding.UTF8.GetBytes($$"""{"version":"{{requiredVersion}}","requiredVersion":"{{requiredVersion}}"}""");
        var signature = signer.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        manifestAnswer = () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($$"""{"payload":"{{Convert.ToBase64String(payload)}}","signature":"{{Convert.ToBase64String(signature)}}"}""") };
    }

    private ValidationCoordinator Coordinator()
    {
        var http = new HttpClient(new Answers(request =>
        {
            if (request.Method == HttpMethod.Get) return manifestAnswer();
            licenceAsked = true;
            return new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("""{"reason":"This device holds no licence."}""") };
        }));
        var verifier = new RsaSignatureVerifier();
        return new(site.Paths, new DeviceIdentityStore(site.Paths), new ReleaseManifestClient(http, verifier), new LicenseValidationClient(http, verifier), site.Secrets, options);
    }

    [Fact]
    public async Task LicenceRefusalBlocksDeliveryWithTheServersReason()
    {
        PublishManifest(VersionInfo.Current, releaseKey);

        var authorization = await Coordinator().ValidateNowAsync(DateTimeOffset.UtcNow, CancellationToken.None);

        Assert.Equal((DeliveryAuthorizationMode.LicenseRejected, false), (authorization.Mode, authorization.CanDeliver));
        Assert.Contains("This device holds no licence.", authorization.Message);
        Assert.False(File.Exists(site.Paths.LeasePath));
    }

    [Fact]
    public async Task ManifestDecidesBeforeTheLicenceServerIsAsked()
    {
        PublishManifest("99.0.0", releaseKey);
        Assert.Equal(DeliveryAuthorizationMode.UpdateRequired, (await Coordinator().ValidateNowAsync(DateTimeOffset.UtcNow, CancellationToken.None)).Mode);

        PublishManifest(VersionInfo.Current, RSA.Create(2048));
        var forged = await Coordinator().ValidateNowAsync(DateTimeOffset.UtcNow, CancellationToken.None);
        Assert.Equal((DeliveryAuthorizationMode.InitialSetupRequired, false), (forged.Mode, forged.CanDeliver));
        Assert.False(licenceAsked);
    }

    [Fact]
    public async Task OfflineLeasePastTheGracePeriodBlocksDelivery()
    {
        await JsonFiles.WriteAtomicAsync(site.Paths.LeasePath, new ValidationLease
        {
            LastSuccessfulValidationUtc = DateTimeOffset.UtcNow.AddDays(-15), RequiredVersion = VersionInfo.Current,
            Entitlement = new LicenseEntitlement { Status = "active", ValidUntilUtc = DateTimeOffset.UtcNow.AddDays(300) }
        });

        var authorization = await Coordinator().ValidateNowAsync(DateTimeOffset.UtcNow, CancellationToken.None);

        Assert.Equal((DeliveryAuthorizationMode.ValidationExpired, false), (authorization.Mode, authorization.CanDeliver));
    }
}

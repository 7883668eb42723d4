/*
 * Tests for the licence checks: starting with no saved licence, recognising and verifying offline
 * commercial and developer keys, loading the three encrypted store files, and classifying failures
 * from the online activation service. xUnit makes a new instance for every test, so the
 * constructor deletes all three stores before each one. The online tests point the static
 * ApiBaseAddress at a local listener, or at a port with nothing listening, through Against, and
 * put the real address back afterwards. Sign builds keys in the real format but signs them with a
 * key pair the test creates itself.
 */
using System.Buffers.Text;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace VELSANOR.Tests;

public class LicensingTests : DatabaseTest
{
    private const string CommercialPrefix = "VELSANOR-C1-";
    private const string DeveloperPrefix = "VELSANOR-D1-";

    /// <summary>
    /// Deleting all three stores here means no test sees a licence saved by an earlier one.
    /// </summary>
    public LicensingTests()
    {
        LicenseActivationStore.Delete();
        CommercialLicenseStore.Delete();
        DeveloperLicenseStore.Delete();
    }

    [Fact]
    public async Task StartingWithNothingSavedLeavesTheTrial()
    {
        // The licensed state is set in memory first, so the test proves that InitializeAsync
        // clears it when nothing is saved.
        LicensingManager.SetLicensedState(true, VELSANORLicenseSource.LemonSqueezy);

        await LicensingManager.InitializeAsync();

        Assert.False(LicensingManager.IsLicensed);
        Assert.Equal(VELSANORLicenseSource.None, LicensingManager.LicenseSource);
    }

    [Fact]
    public void EachOfflineKeyKindIsRecognisedByItsOwnServiceOnly()
    {
        // Only the prefix decides which service claims a key. The body merely has the
        // payload-dot-signature shape.
        var commercialKey = CommercialPrefix + "e30.AAAA";
        var developerKey = DeveloperPrefix + "e30.AAAA";

        Assert.True(CommercialLicenseService.IsCommercialLicenseKey(commercialKey));
        Assert.False(DeveloperLicenseService.IsDeveloperLicenseKey(commercialKey));
        Assert.True(DeveloperLicenseService.IsDeveloperLicenseKey(developerKey));
        Assert.False(CommercialLicenseService.IsCommercialLicenseKey(developerKey));
        // Passing the wrong kind of key to TryValidate fails, and the error names the prefix that
        // was expected.
        Assert.False(CommercialLicenseService.TryValidate(developerKey, out _, out var error));
        Assert.Contains(CommercialPrefix, error);
    }

    [Theory]
    [InlineData("no-signature")]
    [InlineData("not*base64url.AAAA")]
    [InlineData("bm90IGpzb24.AAAA")]
    public void AMalformedOfflineKeyIsRefusedWithAMessage(string body)
    {
        Assert.False(CommercialLicenseService.TryValidate(CommercialPrefix + body, out var licenceId, out var commercialError));
        // On failure the licence id comes back as an empty string, not null.
        Assert.Equal(string.Empty, licenceId);
        Assert.NotEmpty(commercialError);

        Assert.False(DeveloperLicenseService.TryValidate(DeveloperPrefix + body, out _, out var developerError));
        Assert.NotEmpty(developerError);
    }

    [Fact]
    public void AKeySignedByAnyoneButTheMakerIsRefused()
    {
        // A fresh P-256 key pair is a different key from the one the services trust, so only the
        // signature check can fail.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The developer payload carries this machine's installation id, so a signature mismatch is
        // the only reason left for refusal.
        var installationId = DeveloperLicenseService.GetInstallationId();

        var commercialKey = Sign(otherKey, CommercialPrefix, """{"LicenseId":"L-1"}""");
        var developerKey = Sign(otherKey, DeveloperPrefix, $$"""{"LicenseId":"D-1","IssuedTo":"Tester","InstallationId":"{{installationId}}"}""");

        Assert.False(CommercialLicenseService.TryValidate(commercialKey, out var licenceId, out var commercialError));
        Assert.Equal(string.Empty, licenceId);
        Assert.Contains("signature", commercialError);

        Assert.False(DeveloperLicenseService.TryValidate(developerKey, out var details, out var developerError));
        // A failed check returns details with an empty IssuedTo, so no data from an unverified
        // payload comes out.
        Assert.Equal(string.Empty, details.IssuedTo);
        Assert.Contains("signature", developerError);
    }

    [Fact]
    public void StoresWithNoFileLoadNothingAndReportNoError()
    {
        // A missing file is not an error: each store returns false with an empty message.
        Assert.Equal((false, string.Empty), Load("activation.dat"));
        Assert.Equal((false, string.Empty), Load("commercial-licence.dat"));
        Assert.Equal((false, string.Empty), Load("developer-licence.dat"));
    }

    [Theory]
    [InlineData("activation.dat")]
    [InlineData("commercial-licence.dat")]
    [InlineData("developer-licence.dat")]
    public void AStoreFileThatCannotBeDecryptedGivesTheReason(string fileName)
    {
        // These bytes were not written by the store, so it cannot decrypt them. It must then
        // report false and give a reason.
        File.WriteAllBytes(Path.Combine(DatabaseManager.DataFolder, fileName), Encoding.UTF8.GetBytes("not protected data"));

        var (loaded, storageError) = Load(fileName);

        Assert.False(loaded);
        Assert.NotEmpty(storageError);
    }

    [Fact]
    public async Task TheLicenceServerRefusingAnActivationIsARejection()
    {
        using var standIn = new LemonSqueezyStandIn();
        var result = await ActivateAgainst(standIn.BaseAddress, "TEST-KEY-0001");

        Assert.False(result.Success);
        Assert.Equal(LemonSqueezyFailureKind.Rejected, result.FailureKind);
        // A rejection message must name the key that was refused.
        Assert.Contains("TEST-KEY-0001", result.Message);
    }

    [Fact]
    public async Task ALicenceServerThatCannotBeReachedIsUnavailable()
    {
        // GetFreePort gives a port with nothing listening, so the connection fails and counts as
        // Unavailable rather than Rejected.
        var nothingListening = new Uri($"http://127.0.0.1:{LemonSqueezyStandIn.GetFreePort()}/v1/licenses/");

        var result = await ActivateAgainst(nothingListening, "TEST-KEY-0002");

        Assert.False(result.Success);
        Assert.Equal(LemonSqueezyFailureKind.Unavailable, result.FailureKind);
    }

    [Fact]
    public async Task ALicenceServerAskingForFewerRequestsIsUnavailableNotARejection()
    {
        var apiBaseAddress = new Uri($"http://127.0.0.1:{LemonSqueezyStandIn.GetFreePort()}/v1/licenses/");
        using var listener = new HttpListener();
        // HttpListener needs prefixes that end in a slash, and the address here already does.
        listener.Prefixes.Add(apiBaseAddress.ToString());
        listener.Start();
        // The listener answers exactly one request with 429 Too Many Requests and then closes it.
        var answering = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = 429;
            context.Response.Close();
        });

        var result = await Against(apiBaseAddress, () => LemonSqueezyActivationService.ValidateAsync("TEST-KEY-0003", "instance-1"));
        // Awaiting the answering task makes any error in it show up, and ensures it has finished
        // before the listener is disposed.
        await answering;

        Assert.False(result.Success);
        // A 429 is treated as a temporary outage, so the key is not reported as refused.
        Assert.Equal(LemonSqueezyFailureKind.Unavailable, result.FailureKind);
    }

    private static Task<LemonSqueezyActivationResult> ActivateAgainst(Uri apiBaseAddress, string licenseKey)
    {
        return Against(apiBaseAddress, () => LemonSqueezyActivationService.ActivateAsync(licenseKey, "VELSANOR - tests"));
    }

    /// <summary>
    /// ApiBaseAddress is static and shared by the whole process. The finally block puts the real
    /// address back even if the call throws.
    /// </summary>
    private static async Task<LemonSqueezyActivationResult> Against(Uri apiBaseAddress, Func<Task<LemonSqueezyActivationResult>> call)
    {
        var realAddress = LemonSqueezyActivationService.ApiBaseAddress;
        LemonSqueezyActivationService.ApiBaseAddress = apiBaseAddress;
        try
        {
            return await call();
        }
        finally
        {
            LemonSqueezyActivationService.ApiBaseAddress = realAddress;
        }
    }

    /// <summary>
    /// This maps a file name to its store. Any name other than the first two falls through to the
    /// developer store.
    /// </summary>
    private static (bool Loaded, string StorageError) Load(string fileName)
    {
        // The variable is declared before the switch because each arm assigns it through an out
        // argument.
        string storageError;
        var loaded = fileName switch
        {
            "activation.dat" => LicenseActivationStore.TryLoad(out _, out storageError),
            "commercial-licence.dat" => CommercialLicenseStore.TryLoad(out _, out storageError),
            _ => DeveloperLicenseStore.TryLoad(out _, out storageError)
        };
        return (loaded, storageError);
    }

    /// <summary>
    /// A key in the right form, signed with a key pair of the test's own.
    /// </summary>
    private static string Sign(ECDsa signingKey, string prefix, string payloadJson)
    {
        // The signed text is the prefix plus the base64url payload. The services must verify the
        // signature over the ASCII bytes of exactly this text.
        var signedText = prefix + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payloadJson));
        // SHA-256 with the IEEE P1363 format gives the fixed r-then-s layout, 64 bytes for P-256,
        // instead of DER.
        var signature = signingKey.SignData(Encoding.ASCII.GetBytes(signedText), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signedText + "." + Base64Url.EncodeToString(signature);
    }
}

/*
 * Tests the PKCS#11 worker process directly. WorkerFixture builds a fresh SoftHSM2 token in a
 * temporary directory with the make-token.sh script. It then starts the E-Imza executable with
 * --pkcs11-worker and SOFTHSM2_CONF pointing at that token, and exchanges one JSON line per
 * request over the worker's standard input and output. WorkerTests shares one fixture, and so one
 * worker, to check certificate listing, CMS signing, raw hash signing for the RSA and EC keys,
 * error replies and driver discovery under Drivers/Linux. MainWindowTests uses the same fixture
 * for its token and its LinkDriver helper.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EImza.Pkcs11;
using Xunit;

namespace EImza.Tests;

/// <summary>
/// The E-Imza executable started with --pkcs11-worker, as Pkcs11WorkerClient starts it, on a fresh
/// SoftHSM2 token made by stubs/make-token.sh.
/// </summary>
public sealed class WorkerFixture : IDisposable
{
    /// <summary>
    /// Path of the SoftHSM2 library; it is sent as the driver path in list requests and is the
    /// target of the link that LinkDriver makes.
    /// </summary>
    public const string Driver = "/usr/lib/softhsm/libsofthsm2.so";
    /// <summary>
    /// One token directory per fixture, removed in Dispose.
    /// </summary>
    private readonly string _tokenDir = Directory.CreateTempSubdirectory("e-imza-token-").FullName;
    private readonly Process _worker;

    public WorkerFixture()
    {
        // Walks up from the test output directory until it reaches the folder that holds
        // stubs/make-token.sh.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "make-token.sh")))
            root = Path.GetDirectoryName(root)!;
        // The script must finish making the token before the worker starts.
        Process.Start("bash", [Path.Combine(root, "stubs", "make-token.sh"), _tokenDir])!.WaitForExit();

        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "E-Imza"), "--pkcs11-worker")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Only the worker's environment is set here; LinkDriver sets the same variable for this
        // process as well.
        psi.Environment["SOFTHSM2_CONF"] = Conf;
        _worker = Process.Start(psi)!;
        // Standard error carries the worker's log lines; reading and discarding them keeps that
        // pipe drained.
        _worker.ErrorDataReceived += (_, _) => { };
        _worker.BeginErrorReadLine();
    }

    public string Conf => Path.Combine(_tokenDir, "softhsm2.conf");

    /// <summary>
    /// Links the driver as Drivers/Linux/libakisp11.so beside the tests, where ProviderDiscovery
    /// looks, and points the workers this process starts at the token, as stubs/start.sh does.
    /// </summary>
    public string LinkDriver()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "Drivers", "Linux");
        Directory.CreateDirectory(dir);
        var link = Path.Combine(dir, "libakisp11.so");
        File.CreateSymbolicLink(link, Driver);
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Conf);
        return link;
    }

    /// <summary>
    /// Removes the whole Drivers directory, so the next LinkDriver can create its link again;
    /// File.CreateSymbolicLink fails if the link already exists.
    /// </summary>
    public static void UnlinkDriver() => Directory.Delete(Path.Combine(AppContext.BaseDirectory, "Drivers"), true);

    public JsonNode Ask(object request) => AskLine(JsonSerializer.Serialize(request));

    /// <summary>
    /// Strictly one request line, then one reply line; ReadLine blocks until the worker answers, so
    /// calls must not overlap.
    /// </summary>
    public JsonNode AskLine(string line)
    {
        _worker.StandardInput.WriteLine(line);
        return JsonNode.Parse(_worker.StandardOutput.ReadLine()!)!;
    }

    /// <summary>
    /// Certificates come back under data.certs, and each entry is later passed back whole as the
    /// cert of a sign request.
    /// </summary>
    public JsonArray List() =>
        Ask(new { cmd = "list", name = "akis", path = Driver, appType = 0 })["data"]!["certs"]!.AsArray();

    /// <summary>
    /// Single throws unless exactly one certificate has that certId.
    /// </summary>
    public JsonNode Cert(string id) => List().Single(c => c!["certId"]!.GetValue<string>() == id)!;

    public void Dispose()
    {
        // The worker is killed before its token directory is deleted.
        _worker.Kill();
        _worker.Dispose();
        Directory.Delete(_tokenDir, true);
    }
}

public class WorkerTests(WorkerFixture worker) : IClassFixture<WorkerFixture>
{
    [Fact]
    public void List_ReturnsBothCertificatesOfTheToken()
    {
        // Sorted by certId: 01 is the RSA certificate and 02 the EC one.
        var certs = worker.List().Select(c => (
            c!["commonName"]!.GetValue<string>(), c["issuer"]!.GetValue<string>(),
            c["serialNumber"]!.GetValue<string>(), c["certId"]!.GetValue<string>())).OrderBy(c => c.Item4);
        Assert.Equal([
            ("Test Kullanici RSA", "E-Imza Test CA", "11111111110", "01"),
            ("Test Kullanici EC", "E-Imza Test CA", "22222222220", "02")], certs);
    }

    [Theory]
    [InlineData("01")]
    [InlineData("02")]
    public void Sign_ReturnsCmsSignedDataOverTheText(string certId)
    {
        var reply = worker.Ask(new { cmd = "sign", cert = worker.Cert(certId), data = "a1b2c3", pin = "1234" });

        var cms = new SignedCms();
        // The sign command returns base64 CMS under data.signature, and the signed content is the
        // data text itself.
        cms.Decode(Convert.FromBase64String(reply["data"]!["signature"]!.GetValue<string>()));
        Assert.Equal("a1b2c3", Encoding.UTF8.GetString(cms.ContentInfo.Content));
        cms.CheckSignature(verifySignatureOnly: true);
    }

    [Theory]
    [InlineData("SHA256")]
    [InlineData("SHA384")]
    [InlineData("SHA512")]
    public void SignHash_Rsa_IsPkcs1OverTheDigestInfoOfItsAlgorithm(string algorithm)
    {
        var name = new HashAlgorithmName(algorithm);
        // The digest is computed here and sent hex-encoded; verifying with PKCS#1 padding and the
        // same algorithm name checks that the token signed the DigestInfo for that algorithm.
        var hash = CryptographicOperations.HashData(name, "data"u8);
        var cert = worker.Cert("01");

        var signature = SignHash(cert, hash, algorithm);

        Assert.True(X509(cert).GetRSAPublicKey()!.VerifyHash(hash, signature, name, RSASignaturePadding.Pkcs1));
    }

    [Fact]
    public void SignHash_Ec_IsRawRAndS()
    {
        var hash = SHA256.HashData("data"u8);
        var cert = worker.Cert("02");

        var signature = SignHash(cert, hash, "SHA256");

        // 64 bytes is r followed by s at 32 bytes each, the format that ECDsa.VerifyHash reads.
        Assert.Equal(64, signature.Length);
        Assert.True(X509(cert).GetECDsaPublicKey()!.VerifyHash(hash, signature));
    }

    [Fact]
    public void Errors_AnswerTheirStatusAndCode_AndTheWorkerGoesOn()
    {
        var cert = worker.Cert("01");
        // Each failing request is answered with ok false, a status and a code; the last request
        // still signs, which shows that the worker kept running after the failures.
        AssertError(401, "ERR_PIN_INCORRECT", worker.Ask(new { cmd = "sign", cert, data = "x", pin = "0000" }));
        AssertError(400, "ERR_UNKNOWN_CMD", worker.Ask(new { cmd = "format" }));
        AssertError(500, "ERR_DRIVER_LOAD_FAILED",
            worker.Ask(new { cmd = "list", name = "akis", path = "/nonexistent/libakisp11.so", appType = 0 }));

        var missingSlot = cert.DeepClone();
        // Changing only slotId, to 424242, leaves a certificate that names no slot on the token.
        missingSlot["slotId"] = 424242;
        AssertError(404, "ERR_SLOT_NOT_FOUND", worker.Ask(new { cmd = "sign", cert = missingSlot, data = "x", pin = "1234" }));

        // A hash that is not hex only has to fail; no status or code is checked.
        var notHex = worker.Ask(new { cmd = "signHash", cert, hash = "not hex", pin = "1234" });
        Assert.False(notHex["ok"]!.GetValue<bool>());

        Assert.True(worker.Ask(new { cmd = "sign", cert, data = "x", pin = "1234" })["ok"]!.GetValue<bool>());
    }

    [Fact]
    public void ProviderDiscovery_FindsTheDriverUnderDriversLinux()
    {
        var link = worker.LinkDriver();
        try
        {
            // Exactly one provider must be found, named akis, at the link path.
            var provider = Assert.Single(ProviderDiscovery.Discover());
            Assert.Equal(("akis", link), (provider.Name, provider.Path));
        }
        finally { WorkerFixture.UnlinkDriver(); }
    }

    private byte[] SignHash(JsonNode cert, byte[] hash, string algorithm)
    {
        // Convert.ToHexString gives upper-case hex; for example, bytes 0x1A 0x2B become "1A2B".
        var reply = worker.Ask(new { cmd = "signHash", cert, hash = Convert.ToHexString(hash), pin = "1234", algorithm });
        return Convert.FromBase64String(reply["data"]!["signature"]!.GetValue<string>());
    }

    /// <summary>
    /// The x509 field of a listed certificate is base64 DER.
    /// </summary>
    private static X509Certificate2 X509(JsonNode cert) =>
        X509CertificateLoader.LoadCertificate(Convert.FromBase64String(cert["x509"]!.GetValue<string>()));

    private static void AssertError(int status, string code, JsonNode reply)
    {
        Assert.False(reply["ok"]!.GetValue<bool>());
        // status and code sit at the reply's top level, beside ok.
        Assert.Equal((status, code), (reply["status"]!.GetValue<int>(), reply["code"]!.GetValue<string>()));
    }
}

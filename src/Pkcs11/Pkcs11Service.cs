/*
 * Finds the PKCS#11 driver libraries in a Drivers folder beside the application and serves the
 * worker side of a line-based JSON protocol. ProviderDiscovery builds its file-name-to-provider
 * map once, picking 64- or 32-bit Windows names from the process bitness. Discover then reports
 * which of those files exist under Drivers/<platform>. WorkerHost.Run creates the stdout writer
 * that every response uses, reads one JSON request per stdin line, and dispatches on its cmd field
 * to handlers that call Pkcs11Provider. Handler failures become error lines, so the loop keeps
 * running.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EImza.Models;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.MechanismParams;

namespace EImza.Pkcs11;

/// <summary>
/// Akıllı kart okuyucu sürücülerini tarayan servis.
/// </summary>
public static class ProviderDiscovery
{
    /// <summary>
    /// Maps driver file name to provider name; it is filled once by the static constructor and only
    /// read afterwards.
    /// </summary>
    private static readonly Dictionary<string, string> DriverMap;

    static ProviderDiscovery()
    {
        if (OperatingSystem.IsWindows())
        {
            // A 64-bit process looks only for the x64 file names, e.g. akisp11x64.dll instead of
            // akisp11.dll.
            var is64 = Environment.Is64BitProcess;
            DriverMap = new()
            {
                [is64 ? "akisp11x64.dll" : "akisp11.dll"] = "akis",
                [is64 ? "eTPKCS11x64.dll" : "eTPKCS11.dll"] = "turktrust",
                [is64 ? "aetpkss1x64.dll" : "aetpkss1.dll"] = "etugra"
            };
        }
        else if (OperatingSystem.IsMacOS())
        {
            DriverMap = new()
            {
                ["libakisp11.dylib"] = "akis",
                ["libeTPkcs11.dylib"] = "turktrust",
                ["libeToken.dylib"] = "eToken",
                ["libClassicClientPKCS11.dylib"] = "classicClient",
                ["libIDPrimePKCS11.dylib"] = "idprime"
            };
        }
        else
        {
            // Any system other than Windows and macOS gets these .so names.
            DriverMap = new()
            {
                ["libakisp11.so"] = "akis",
                ["libeToken.so.10.8.1050"] = "eToken",
                ["libIDPrimePKCS11.so.10.8.1050"] = "idprime"
            };
        }
    }

    /// <summary>
    /// Returns one ProviderInfo per map entry whose file exists, in map enumeration order; a
    /// missing Drivers directory yields an empty list rather than an error.
    /// </summary>
    public static List<ProviderInfo> Discover()
    {
        // Subfolder name under Drivers; anything other than Windows or macOS falls back to Linux.
        var platformDir = OperatingSystem.IsWindows() ? "Windows"
            : OperatingSystem.IsMacOS() ? "Mac"
            : "Linux";
        // Resolved from the application base directory, so the lookup does not depend on the
        // current working directory.
        var driversDir = Path.Combine(AppContext.BaseDirectory, "Drivers", platformDir);

        Log.Info($"BaseDirectory: {AppContext.BaseDirectory}");
        Log.Info($"Drivers dizini: {driversDir} (mevcut: {Directory.Exists(driversDir)})");

        if (!Directory.Exists(driversDir)) return new List<ProviderInfo>();

        var found = new List<ProviderInfo>();
        foreach (var (fileName, name) in DriverMap)
        {
            var path = Path.Combine(driversDir, fileName);
            // Only existence is checked; the library is not loaded here.
            var exists = File.Exists(path);
            Log.Info($"{fileName}: {(exists ? "BULUNDU" : "BULUNAMADI")} ({path})");
            if (exists) found.Add(new ProviderInfo(name, path));
        }
        Log.Info($"Toplam {found.Count} sürücü bulundu");
        return found;
    }
}

/// <summary>
/// Worker process olarak çalışan PKCS#11 host'u. Ana süreçten stdin üzerinden gelen JSON komutlarını
/// işleyip stdout'a JSON cevap yazar.
/// </summary>
public static class WorkerHost
{
    /// <summary>
    /// UTF-8 without a byte order mark, so each response line begins with '{' and passes the
    /// client's brace check.
    /// </summary>
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    /// <summary>
    /// Set by Run; WriteOk and WriteError dereference it, so they must not be reached before Run.
    /// </summary>
    private static StreamWriter? _jsonOut = null;

    public static void Run()
    {
        // AutoFlush sends each response line out immediately, so the client reading stdout line by
        // line is not left waiting on a buffer.
        _jsonOut = new StreamWriter(Console.OpenStandardOutput(), Utf8NoBom) { AutoFlush = true };

        string? line;
        // Loops until stdin reaches end of stream, which happens when the parent closes the pipe
        // or exits.
        while ((line = Console.In.ReadLine()) != null)
        {
            // Blank lines get no response at all, so a sender must not expect a reply to one.
            if (string.IsNullOrWhiteSpace(line)) continue;

            try
            {
                // Malformed JSON throws here and is reported by the general catch as status 500
                // ERR_UNEXPECTED.
                var req = JsonNode.Parse(line)!;
                // A missing cmd gives null and falls to the unknown-command branch.
                var cmd = req["cmd"]?.GetValue<string>();

                switch (cmd)
                {
                    case "list":
                        HandleList(req);
                        break;
                    case "sign":
                        HandleSign(req);
                        break;
                    case "signHash":
                        HandleSignHash(req);
                        break;
                    default:
                        WriteError(400, "ERR_UNKNOWN_CMD", "Bilinmeyen komut.");
                        break;
                }
            }
            catch (SigningException ex)
            {
                // Expected failures keep their own status and code, which go back to the client
                // unchanged.
                Log.Error($"[worker] {ex.Code} ({ex.Status}): {ex.Message}");
                WriteError(ex.Status, ex.Code, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception becomes status 500 carrying the exception message, and the
                // loop continues with the next line.
                Log.Error($"[worker] ERR_UNEXPECTED: {ex.GetType().Name}: {ex.Message}");
                WriteError(500, "ERR_UNEXPECTED", ex.Message);
            }
        }
    }

    /// <summary>
    /// Reads name, path and appType from the request and lists certificates through Pkcs11Provider.
    /// A missing field throws and is answered by Run's catch.
    /// </summary>
    private static void HandleList(JsonNode req)
    {
        var name = req["name"]!.GetValue<string>();
        var path = req["path"]!.GetValue<string>();
        var appType = (AppType)req["appType"]!.GetValue<int>();

        var cards = Pkcs11Provider.ListCertificates(name, path, appType);
        // These property names must match the ones ListCertificatesAsync reads on the client side;
        // x509 is sent as base64 raw bytes.
        WriteOk(new
        {
            certs = cards.Select(c => new
            {
                provider = c.Provider,
                dllPath = c.DllPath,
                appType = (int)c.AppType,
                slotId = c.SlotId,
                certId = c.CertificateId,
                subject = c.Subject,
                commonName = c.CommonName,
                issuer = c.Issuer,
                serialNumber = c.SerialNumber,
                notBefore = c.NotBefore,
                notAfter = c.NotAfter,
                x509 = Convert.ToBase64String(c.X509.RawData)
            }).ToList()
        });
    }

    /// <summary>
    /// Signs the request's data string with the given PIN and returns the signature string
    /// Pkcs11Provider produces.
    /// </summary>
    private static void HandleSign(JsonNode req)
    {
        var cert = ParseCert(req["cert"]!);
        var data = req["data"]!.GetValue<string>();
        Log.Info($"[sign] İstek alındı: {cert.CommonName} ({cert.Issuer}), hash: {data}");
        var sig = Pkcs11Provider.SignData(cert, data, req["pin"]!.GetValue<string>());
        WriteOk(new { signature = sig });
    }

    private static void HandleSignHash(JsonNode req)
    {
        var cert = ParseCert(req["cert"]!);
        var hashHex = req["hash"]!.GetValue<string>();
        // An absent algorithm field defaults to SHA256.
        var algName = req["algorithm"]?.GetValue<string>() ?? "SHA256";
        Log.Info($"[signHash] İstek alındı: {cert.CommonName} ({cert.Issuer}), algoritma: {algName}, hash: {hashHex}");
        // Any name other than SHA384 or SHA512 maps to SHA256; for example "MD5" is passed on as
        // SHA256.
        var alg = algName switch
        {
            "SHA384" => HashAlgorithmName.SHA384,
            "SHA512" => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256
        };
        var sig = Pkcs11Provider.SignHash(cert, hashHex, req["pin"]!.GetValue<string>(), alg);
        WriteOk(new { signature = sig });
    }

    /// <summary>
    /// Rebuilds a CertificateInfo from the object the client's Serialize writes. Every field is
    /// required, and x509 is decoded from base64 into a new certificate.
    /// </summary>
    private static CertificateInfo ParseCert(JsonNode node) => new()
    {
        Provider = node["provider"]!.GetValue<string>(),
        DllPath = node["dllPath"]!.GetValue<string>(),
        AppType = (AppType)node["appType"]!.GetValue<int>(),
        SlotId = node["slotId"]!.GetValue<ulong>(),
        CertificateId = node["certId"]!.GetValue<string>(),
        Subject = node["subject"]!.GetValue<string>(),
        CommonName = node["commonName"]!.GetValue<string>(),
        Issuer = node["issuer"]!.GetValue<string>(),
        SerialNumber = node["serialNumber"]!.GetValue<string>(),
        NotBefore = node["notBefore"]!.GetValue<DateTime>(),
        NotAfter = node["notAfter"]!.GetValue<DateTime>(),
        X509 = new X509Certificate2(Convert.FromBase64String(node["x509"]!.GetValue<string>()))
    };

    /// <summary>
    /// Success envelope; the client hands the data node back to its caller.
    /// </summary>
    private static void WriteOk(object data)
    {
        _jsonOut!.WriteLine(JsonSerializer.Serialize(new { ok = true, data }));
    }

    /// <summary>
    /// Error envelope; the client turns status, code and message back into a SigningException.
    /// </summary>
    private static void WriteError(int status, string code, string message)
    {
        _jsonOut!.WriteLine(JsonSerializer.Serialize(new { ok = false, status, code, message }));
    }
}

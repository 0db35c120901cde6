/*
 * Runs PKCS#11 operations in a second copy of the current executable started with --pkcs11-worker.
 * Each request goes to it as one JSON line on stdin, and each response comes back as one JSON line
 * on stdout. SendAsync holds a one-slot semaphore for the whole exchange, so only one request is
 * in flight on the shared pipes at a time. The worker starts on first use and again after it has
 * exited; on a timeout it is killed so the next call gets a fresh one. Error responses, a dead
 * worker and timeouts all surface as SigningException.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using EImza.Models;
using Net.Pkcs11Interop.Common;

namespace EImza.Pkcs11;

/// <summary>
/// Worker sürecine stdin/stdout üzerinden JSON satırları ile istek gönderir.
/// </summary>
public sealed class Pkcs11WorkerClient : IDisposable
{
    /// <summary>
    /// Current worker process; null before first use and after a kill.
    /// </summary>
    private Process? _worker;
    /// <summary>
    /// Lets only one SendAsync use the worker's pipes at a time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Asks the worker to list certificates for one driver within 15 seconds, then rebuilds each
    /// entry with its certificate decoded from base64.
    /// </summary>
    public async Task<List<CertificateInfo>> ListCertificatesAsync(string name, string path, AppType appType)
    {
        var resp = await SendAsync(new { cmd = "list", name, path, appType = (int)appType }, TimeSpan.FromSeconds(15));
        return resp["certs"]!.AsArray().Select(n =>
        {
            var x509 = new X509Certificate2(Convert.FromBase64String(n!["x509"]!.GetValue<string>()));
            return new CertificateInfo
            {
                Provider = n["provider"]!.GetValue<string>(),
                DllPath = n["dllPath"]!.GetValue<string>(),
                AppType = (AppType)n["appType"]!.GetValue<int>(),
                SlotId = n["slotId"]!.GetValue<ulong>(),
                CertificateId = n["certId"]!.GetValue<string>(),
                Subject = n["subject"]!.GetValue<string>(),
                CommonName = n["commonName"]!.GetValue<string>(),
                Issuer = n["issuer"]!.GetValue<string>(),
                SerialNumber = n["serialNumber"]!.GetValue<string>(),
                NotBefore = n["notBefore"]!.GetValue<DateTime>(),
                NotAfter = n["notAfter"]!.GetValue<DateTime>(),
                X509 = x509
            };
        }).ToList();
    }

    /// <summary>
    /// Sends the certificate, data and PIN with a 30-second limit and returns the signature string
    /// from the response.
    /// </summary>
    public async Task<string> SignDataAsync(CertificateInfo cert, string data, string pin)
    {
        var resp = await SendAsync(new { cmd = "sign", cert = Serialize(cert), data, pin }, TimeSpan.FromSeconds(30));
        return resp["signature"]!.GetValue<string>();
    }

    public async Task<string> SignHashAsync(CertificateInfo cert, string hashHex, string pin, HashAlgorithmName algorithm = default)
    {
        // A default HashAlgorithmName has a null name, so it is replaced with SHA256 before its
        // name is sent.
        var algName = algorithm == default ? HashAlgorithmName.SHA256 : algorithm;
        var resp = await SendAsync(new { cmd = "signHash", cert = Serialize(cert), hash = hashHex, pin, algorithm = algName.Name }, TimeSpan.FromSeconds(30));
        return resp["signature"]!.GetValue<string>();
    }

    /// <summary>
    /// Writes one request line, then reads stdout until a line starting with '{' arrives, and
    /// returns the data node of a successful response.
    /// </summary>
    private async Task<JsonNode> SendAsync(object request, TimeSpan timeout)
    {
        await _lock.WaitAsync();
        try
        {
            var worker = EnsureWorker();
            var line = JsonSerializer.Serialize(request);
            await worker.StandardInput.WriteLineAsync(line);
            await worker.StandardInput.FlushAsync();

            // The timeout covers only the wait for the response, not the write above.
            using var cts = new CancellationTokenSource(timeout);
            string? responseLine;
            do
            {
                var readTask = worker.StandardOutput.ReadLineAsync();
                // Each read races an endless delay that the token cancels. If the delay finishes
                // first, the timeout path below takes over.
                var completed = await Task.WhenAny(readTask, Task.Delay(Timeout.Infinite, cts.Token));

                if (completed != readTask)
                    throw new OperationCanceledException();

                responseLine = await readTask;
            } while (responseLine != null && !responseLine.StartsWith('{'));

            // Null means the worker's stdout closed before any response arrived.
            if (responseLine == null)
                throw new SigningException(500, "ERR_WORKER_DIED", "Worker process beklenmeden kapandı.");

            var resp = JsonNode.Parse(responseLine)!;
            // A missing or non-true ok counts as failure; absent status, code or message get
            // fallback values.
            if (resp["ok"]?.GetValue<bool>() != true)
            {
                var status = resp["status"]?.GetValue<int>() ?? 500;
                var code = resp["code"]?.GetValue<string>() ?? "ERR_UNKNOWN";
                var message = resp["message"]?.GetValue<string>() ?? "Bilinmeyen hata.";
                throw new SigningException(status, code, message);
            }

            return resp["data"]!;
        }
        catch (OperationCanceledException)
        {
            // The worker may still be blocked in the driver, so it is killed and the next request
            // starts a new one. The caller sees status 408 ERR_TIMEOUT.
            KillWorker();
            throw new SigningException(408, "ERR_TIMEOUT", "Dongle yanıt vermiyor. Dongle'ı çıkarıp tekrar takın.");
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Reuses a running worker. Otherwise it disposes the old handle and starts the same executable
    /// with --pkcs11-worker and redirected pipes.
    /// </summary>
    private Process EnsureWorker()
    {
        if (_worker is { HasExited: false }) return _worker;

        _worker?.Dispose();
        var psi = new ProcessStartInfo(Environment.ProcessPath!, "--pkcs11-worker")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        _worker = Process.Start(psi) ?? throw new SigningException(500, "ERR_WORKER_START", "Worker process başlatılamadı.");
        // stderr is read asynchronously and discarded so its output cannot fill the pipe and stall
        // the worker.
        _worker.ErrorDataReceived += (_, _) => { };
        _worker.BeginErrorReadLine();
        Log.Info("PKCS11 worker başlatıldı.");
        return _worker;
    }

    /// <summary>
    /// Kills the worker and its child processes, ignoring kill failures such as an already exited
    /// process. It then clears the field so EnsureWorker starts fresh.
    /// </summary>
    private void KillWorker()
    {
        if (_worker == null) return;
        try { _worker.Kill(entireProcessTree: true); } catch { }
        _worker.Dispose();
        _worker = null;
        Log.Warn("PKCS11 worker sonlandırıldı (timeout).");
    }

    /// <summary>
    /// These property names must match what the worker's ParseCert reads; the certificate travels
    /// as base64 raw bytes.
    /// </summary>
    private static object Serialize(CertificateInfo c) => new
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
    };

    /// <summary>
    /// Kills any running worker before releasing the semaphore.
    /// </summary>
    public void Dispose()
    {
        KillWorker();
        _lock.Dispose();
    }
}

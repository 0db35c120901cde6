/*
 * Collects certificates from each PKCS#11 provider through the worker client, keeping three static
 * maps keyed by driver path: the app type that last worked, the last certificate list read, and
 * drivers that failed in every mode. A driver with a cached app type is queried in that mode only,
 * and on any error its previous list is reused if one exists. A driver seen for the first time is
 * tried multi-threaded, then single-threaded, stopping at the first success or at a timeout. If
 * neither mode loads it, the driver is marked failed and skipped on every later call. The merged
 * list is deduplicated by thumbprint.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EImza.Models;
using Net.Pkcs11Interop.Common;

namespace EImza.Pkcs11;

public static class CertificateLoader
{
    // Per-driver app type that last worked
    private static readonly ConcurrentDictionary<string, AppType> _appTypeCache = new();

    // Per-driver last successfully loaded certificate list (for timeout fallback)
    private static readonly ConcurrentDictionary<string, List<CertificateInfo>> _lastCerts = new();

    // Per-driver permanent failure flag — skip drivers that keep failing
    private static readonly ConcurrentDictionary<string, bool> _failedDrivers = new();

    public static async Task<List<CertificateInfo>> LoadWithFallback(
        List<ProviderInfo> providers,
        Pkcs11WorkerClient client,
        Action<string>? onWarning = null)
    {
        var certs = new List<CertificateInfo>();

        foreach (var provider in providers)
        {
            // No code here removes entries from this map, so a driver marked failed stays skipped
            // for the rest of the process.
            if (_failedDrivers.ContainsKey(provider.Path))
                continue;

            // If this driver has been read successfully before, trust the cache and skip attempts
            if (_appTypeCache.TryGetValue(provider.Path, out var cachedAppType))
            {
                try
                {
                    // Only the cached mode is tried, and an error here does not clear the cache or
                    // start discovery again.
                    var list = await client.ListCertificatesAsync(provider.Name, provider.Path, cachedAppType);
                    Log.Info($"{provider.Name} ({cachedAppType}): {list.Count} sertifika bulundu");
                    _lastCerts[provider.Path] = list;
                    certs.AddRange(list);
                }
                catch (SigningException ex) when (ex.Status == 408)
                {
                    // Timeout means the chip is stuck — never fall through to the other mode
                    Log.Warn($"{provider.Name} ({cachedAppType}) timeout: {ex.Message}");
                    // The warning callback is invoked only for timeouts; other failures are only
                    // logged.
                    onWarning?.Invoke("Dongle yanıt vermiyor. Çıkarıp tekrar takın.");
                    // With no earlier list for this path, the driver adds nothing to this call's
                    // result.
                    if (_lastCerts.TryGetValue(provider.Path, out var prevList))
                    {
                        Log.Info($"{provider.Name}: önceki sertifika listesi kullanılıyor ({prevList.Count} adet)");
                        certs.AddRange(prevList);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn($"{provider.Name} ({cachedAppType}) başarısız: {ex.Message}");
                    // Soft failure — reuse the last successful cert list if we have one
                    if (_lastCerts.TryGetValue(provider.Path, out var prevList))
                    {
                        Log.Info($"{provider.Name}: önceki sertifika listesi kullanılıyor ({prevList.Count} adet)");
                        certs.AddRange(prevList);
                    }
                }
                continue;
            }

            // First-time discovery for this driver: try multi-threaded first, then single-threaded
            bool loaded = false;
            // MultiThreaded is tried first, and whichever mode succeeds is cached for every later
            // call.
            foreach (var appType in new[] { AppType.MultiThreaded, AppType.SingleThreaded })
            {
                try
                {
                    Log.Info($"{provider.Name} {appType} deneniyor...");
                    var list = await client.ListCertificatesAsync(provider.Name, provider.Path, appType);
                    Log.Info($"{provider.Name} ({appType}): {list.Count} sertifika bulundu");
                    _appTypeCache[provider.Path] = appType;
                    _lastCerts[provider.Path] = list;
                    certs.AddRange(list);
                    loaded = true;
                    break;
                }
                catch (SigningException ex) when (ex.Status == 408)
                {
                    Log.Warn($"{provider.Name} {appType} timeout, atlanıyor.");
                    // A timeout also stops the SingleThreaded attempt, so loaded stays false and
                    // the driver is marked failed below.
                    break;
                }
                catch (Exception ex)
                {
                    // A non-timeout failure falls through to the next mode.
                    Log.Warn($"{provider.Name} {appType} başarısız: {ex.Message}");
                }
            }
            if (!loaded)
            {
                _failedDrivers[provider.Path] = true;
                Log.Warn($"{provider.Name}: her iki modda da yüklenemedi, bir daha denenmeyecek.");
            }
        }

        // Reading one token through two drivers gives equal thumbprints. GroupBy keeps groups in
        // order of first appearance, so provider order decides which copy is kept: if drivers A
        // and B both return a certificate, A's is kept and B's DLL file name is logged as skipped.
        return certs
            .GroupBy(c => c.X509.Thumbprint)
            .Select(g =>
            {
                if (g.Count() > 1)
                    Log.Warn($"Yinelenen sertifika atlandı (aynı token farklı sürücülerden okundu): {g.First().CommonName} — {string.Join(", ", g.Skip(1).Select(c => System.IO.Path.GetFileName(c.DllPath)))} atlandı");
                return g.First();
            })
            .ToList();
    }
}

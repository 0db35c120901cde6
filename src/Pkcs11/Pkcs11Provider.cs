/*
 * Lists certificates on PKCS#11 tokens and signs with their private keys, which stay on the token.
 * Listing loads the driver, reads each slot that has a token on a worker thread with a timeout,
 * and turns each certificate object into a CertificateInfo that records the driver path, slot ID
 * and object ID. Signing uses those three values to reload the driver, find the slot, log in with
 * the PIN and find the private key whose ID matches. That key is wrapped as an AsymmetricAlgorithm
 * so CMS or raw hash signing runs on the token. One semaphore covers all token access: listing
 * skips when it is taken, while signing waits for it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using EImza.Models;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EImza.Pkcs11;

public static class Pkcs11Provider
{
    /// <summary>
    /// Shared by listing and signing so only one of them uses a driver at a time; with a count of 1
    /// it acts as a mutex, and it is not reentrant, so code holding it must not call another locked
    /// method.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Bounds both the driver load attempts and the signing attempts; each loop gives up after its
    /// third attempt.
    /// </summary>
    private const int MaxRetries = 3;
    private const int RetryDelayMs = 800;
    /// <summary>
    /// Upper bound in milliseconds for reading one slot; a slot that takes longer is skipped rather
    /// than awaited.
    /// </summary>
    private const int SlotTimeoutMs = 5000;
    /// <summary>
    /// Bounds one load attempt, including the first slot enumeration done on the same worker
    /// thread.
    /// </summary>
    private const int LibraryLoadTimeoutMs = 5000;
    /// <summary>
    /// Only listing bounds disposal; signing disposes inline in its finally block.
    /// </summary>
    private const int DisposeTimeoutMs = 3000;

    /// <summary>Sync — SemaphoreSlim.Wait(0) kullanır; kilit meşgulse boş liste döner.</summary>
    public static List<CertificateInfo> ListCertificates(string name, string dll, AppType appType)
    {
        // Wait(0) returns at once, so while a signing holds the lock this poll returns an empty
        // list instead of blocking; the caller cannot tell this apart from having no certificates.
        if (!_lock.Wait(0))
        {
            Log.Info($"[{name}] PKCS11 kilidi meşgul, poll atlanıyor.");
            return new List<CertificateInfo>();
        }

        try
        {
            var certs = new List<CertificateInfo>();
            // May throw SigningException after its retries; the outer finally still releases the
            // lock.
            var library = LoadLibraryWithRetry(dll, appType);
            try
            {
                var slots = library.GetSlotList(SlotsType.WithTokenPresent);
                Log.Info($"[{name}] {slots.Count} slot bulundu");
                for (int idx = 0; idx < slots.Count; idx++)
                {
                    var slot = slots[idx];
                    Log.Info($"[{name}] Slot {slot.SlotId} okunuyor... ({idx + 1}/{slots.Count})");
                    // An exception from the worker is rethrown here and aborts the whole listing,
                    // while a timeout gives null and the loop moves on to the next slot.
                    var slotCerts = ReadSlotWithTimeout(name, dll, appType, slot);
                    if (slotCerts is not null)
                    {
                        Log.Info($"[{name}] Slot {slot.SlotId}: {slotCerts.Count} sertifika");
                        certs.AddRange(slotCerts);
                    }
                    else
                    {
                        Log.Warn($"[{name}] Slot {slot.SlotId}: null döndü (timeout veya hata)");
                    }
                }
            }
            finally
            {
                // Bounded so a driver that hangs on unload cannot hold the lock; after a timeout
                // the lock is released while the unload may still be running.
                DisposeWithTimeout(library, name);
            }

            return certs;
        }
        finally
        {
            _lock.Release();
        }
    }

    public static string SignData(CertificateInfo cert, string data, string pin)
    {
        // Wraps the UTF-8 bytes of data in an attached CMS SignedData, so the output contains the
        // content. The signer is identified by issuer and serial number, only the signer
        // certificate is embedded, and the result is Base64 DER.
        return ExecuteWithSession(cert, pin, session =>
        {
            // The key is bound to this session, which ExecuteWithSession logs out and closes after
            // the lambda returns, so the key must not outlive the lambda.
            var key = FindPrivateKey(cert, session.Session);
            string keyType = key is Pkcs11Ecdsa ? "signEcdsa" : "signRsa";
            var content = new ContentInfo(System.Text.Encoding.UTF8.GetBytes(data));
            var signedCms = new SignedCms(content);
            var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert.X509, key)
            {
                DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1"),
                IncludeOption = X509IncludeOption.EndCertOnly
            };
            // ComputeSignature signs through the key passed to CmsSigner, so the token does the
            // private-key operation here; a CryptographicException from this call becomes
            // ERR_CMS_FAILED.
            signedCms.ComputeSignature(signer);
            var result = Convert.ToBase64String(signedCms.Encode());
            Log.Info($"[{keyType}] Başarılı: {cert.CommonName} — imza uzunluğu: {result.Length} karakter");
            return result;
        });
    }

    public static string SignHash(CertificateInfo cert, byte[] hash, string pin, HashAlgorithmName hashAlgorithm = default)
    {
        // default(HashAlgorithmName) has a null Name, so an omitted argument becomes SHA256 here
        // instead of failing in the DigestInfo lookup.
        if (hashAlgorithm == default)
        {
            hashAlgorithm = HashAlgorithmName.SHA256;
        }

        return ExecuteWithSession(cert, pin, session =>
        {
            var key = FindPrivateKey(cert, session.Session);
            string keyType = key is Pkcs11Ecdsa ? "signEcdsa" : "signRsa";
            // RSA signs with PKCS#1 v1.5 using a DigestInfo built from hashAlgorithm, whereas
            // ECDSA signs the raw hash and ignores hashAlgorithm. For RSA the caller must pass a
            // hash whose length matches hashAlgorithm.
            byte[] signature = key switch
            {
                Pkcs11Rsa rsa => rsa.SignHash(hash, hashAlgorithm, RSASignaturePadding.Pkcs1),
                Pkcs11Ecdsa ecdsa => ecdsa.SignHash(hash),
                _ => throw new SigningException(400, "ERR_INVALID_KEY_TYPE", "Desteklenmeyen anahtar tipi.")
            };
            var result = Convert.ToBase64String(signature);
            Log.Info($"[{keyType}] Başarılı: {cert.CommonName} — imza uzunluğu: {result.Length} karakter");
            return result;
        });
    }

    public static string SignHash(CertificateInfo cert, string hashHex, string pin, HashAlgorithmName hashAlgorithm = default)
    {
        // FromHexString accepts either case and throws FormatException on odd length or non-hex
        // characters; this runs before the lock, so that error is not turned into a
        // SigningException. Example: "0a1B" gives {0x0A, 0x1B}.
        var hash = Convert.FromHexString(hashHex);
        return SignHash(cert, hash, pin, hashAlgorithm);
    }

    private static T ExecuteWithSession<T>(
        CertificateInfo cert,
        string pin,
        Func<SigningSession, T> action)
    {
        // A blocking wait, so a signing request queues behind a running listing instead of being
        // skipped.
        _lock.Wait();
        try
        {
            for (var attempt = 1; attempt <= MaxRetries; attempt++)
            {
                // Called outside the try, so errors while loading, finding the slot, opening the
                // session or logging in propagate directly, with no retry and none of the mapping
                // below.
                var signingSession = OpenSigningSession(cert, pin);
                try
                {
                    return action(signingSession);
                }
                catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_CRYPTOKI_NOT_INITIALIZED && attempt < MaxRetries)
                {
                    // The filter allows retries only on attempts 1 and 2; on attempt 3 this code
                    // falls through to the generic Pkcs11Exception handler. continue runs the
                    // finally first, so each retry starts with a new library, session and login.
                    Log.Warn($"İmzalama sırasında CKR_CRYPTOKI_NOT_INITIALIZED, yeniden deneniyor ({attempt}/{MaxRetries})...");
                    Thread.Sleep(RetryDelayMs);
                    continue;
                }
                catch (SigningException)
                {
                    // Errors already mapped inside the action, such as a missing private key, keep
                    // their status and code.
                    throw;
                }
                catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_TOKEN_NOT_PRESENT || ex.RV == CKR.CKR_DEVICE_REMOVED)
                {
                    throw new SigningException(404, "ERR_TOKEN_NOT_PRESENT", "Dongle imzalama sırasında çıkarıldı.");
                }
                catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_DEVICE_ERROR)
                {
                    throw new SigningException(500, "ERR_DEVICE_ERROR", "Dongle iletişim hatası. Dongle'ı çıkarıp tekrar takın.");
                }
                catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_USER_NOT_LOGGED_IN)
                {
                    throw new SigningException(401, "ERR_SESSION_EXPIRED", "Oturum sonlandı. Tekrar deneyin.");
                }
                catch (CryptographicException ex)
                {
                    throw new SigningException(500, "ERR_CMS_FAILED", $"CMS imza oluşturulamadı: {ex.Message}");
                }
                catch (Pkcs11Exception ex)
                {
                    // Catches every other return value, including CKR_CRYPTOKI_NOT_INITIALIZED on
                    // the final attempt.
                    throw new SigningException(500, "ERR_SIGNING_FAILED", $"İmzalama hatası: {ex.RV}");
                }
                finally
                {
                    // Logout, session closing and library disposal may fail on a removed token.
                    // Those errors are swallowed so they cannot hide the result or exception
                    // already on its way.
                    try { signingSession.Session.Logout(); } catch { }
                    // Order matters: logout, then close the session, then dispose the library that
                    // created it.
                    try { signingSession.Session.Dispose(); } catch { }
                    try { signingSession.Library.Dispose(); } catch { }
                }
            }

            throw new SigningException(500, "ERR_SIGNING_FAILED", "İmzalama başlatılamadı. Dongle bağlantısını kontrol edin.");
        }
        finally
        {
            _lock.Release();
        }
    }

    private static SigningSession OpenSigningSession(CertificateInfo cert, string pin)
    {
        // Each signing loads the driver again; the returned SigningSession owns the library on
        // success, and the catch below disposes it on any failure.
        IPkcs11Library library = LoadLibraryWithRetry(cert.DllPath, cert.AppType);
        try
        {
            // Matches the SlotId recorded at listing time; if the token was removed since then, no
            // slot matches and ERR_SLOT_NOT_FOUND is thrown.
            var slot = library.GetSlotList(SlotsType.WithTokenPresent)
                .FirstOrDefault(s => s.SlotId == cert.SlotId);

            if (slot is null)
            {
                throw new SigningException(404, "ERR_SLOT_NOT_FOUND",
                    $"Slot {cert.SlotId} bulunamadı. Dongle çıkarılmış olabilir.");
            }

            ISession session = slot.OpenSession(SessionType.ReadWrite);
            // The returned info is discarded; the call only matters if it throws, in which case
            // the library is disposed below.
            slot.GetTokenInfo();

            try
            {
                // Logs in as the normal user, not as security officer.
                session.Login(CKU.CKU_USER, pin);
            }
            catch (Pkcs11Exception ex)
            {
                throw ex.RV switch
                {
                    CKR.CKR_PIN_INCORRECT =>
                        new SigningException(401, "ERR_PIN_INCORRECT", "PIN hatalı."),
                    CKR.CKR_PIN_LEN_RANGE =>
                        new SigningException(401, "ERR_PIN_TOO_SHORT", "PIN çok kısa."),
                    CKR.CKR_PIN_LOCKED =>
                        new SigningException(423, "ERR_PIN_LOCKED", "PIN kilitlendi. Çok fazla hatalı giriş yapıldı."),
                    CKR.CKR_PIN_EXPIRED =>
                        new SigningException(401, "ERR_PIN_EXPIRED", "PIN süresi dolmuş. PIN değiştirilmeli."),
                    CKR.CKR_DEVICE_ERROR =>
                        new SigningException(500, "ERR_DEVICE_ERROR", "Dongle iletişim hatası. Dongle'ı çıkarıp tekrar takın."),
                    CKR.CKR_TOKEN_NOT_PRESENT or CKR.CKR_DEVICE_REMOVED =>
                        new SigningException(404, "ERR_TOKEN_NOT_PRESENT", "Dongle bulunamadı veya çıkarılmış."),
                    _ =>
                        new SigningException(500, "ERR_LOGIN_FAILED", $"Login hatası: {ex.RV}")
                };
            }

            return new SigningSession
            {
                Library = library,
                Session = session
            };
        }
        catch
        {
            // Runs on every failure, including the SigningExceptions thrown above, so a failed
            // open leaves no loaded driver behind.
            library.Dispose();
            throw;
        }
    }

    private static AsymmetricAlgorithm FindPrivateKey(CertificateInfo cert, ISession session)
    {
        // Özel anahtarı sertifikanın ID'si ile ara
        var certId = Convert.FromHexString(cert.CertificateId);
        var attrs = new List<IObjectAttribute>
        {
            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID, certId)
        };

        // If several private keys share the ID, the first handle is used.
        var handles = session.FindAllObjects(attrs);

        if (handles.Count == 0)
        {
            throw new SigningException(404,
                "ERR_PRIVATE_KEY_NOT_FOUND",
                "Sertifikaya ait özel anahtar bulunamadı.");
        }

        // RSA
        var publicKey = cert.X509.GetRSAPublicKey();
        if (publicKey is not null)
        {
            return new Pkcs11Rsa(session, handles[0], publicKey);
        }

        // ECDSA
        var ecDsaPublic = cert.X509.GetECDsaPublicKey();
        if (ecDsaPublic is not null)
        {
            return new Pkcs11Ecdsa(session, handles[0], ecDsaPublic);
        }

        throw new SigningException(400,
            "ERR_INVALID_CERTIFICATE",
            "Desteklenmeyen anahtar tipi. RSA veya ECDSA sertifikası gerekli.");
    }

    /// <summary>Slot okuma — timeout durumunda null döner.</summary>
    private static List<CertificateInfo>? ReadSlotWithTimeout(string name, string dll, AppType appType, ISlot slot)
    {
        // Runs ReadSlot on a background thread and waits on an event for up to SlotTimeoutMs. The
        // worker writes result and error, and done.Set in its finally ends the wait whether
        // ReadSlot returns or throws. On timeout the worker is left running, not stopped, and
        // IsBackground keeps it from holding the process open.
        Log.Info($"[{name}] Slot {slot.SlotId} timeout-wrapper başlıyor...");
        List<CertificateInfo>? result = null;
        Exception? error = null;
        var done = new ManualResetEventSlim(false);
        var thread = new Thread(() =>
        {
            Log.Info($"[{name}] Slot {slot.SlotId} thread başladı.");
            try { result = ReadSlot(name, dll, appType, slot); }
            catch (Exception ex) { error = ex; }
            finally
            {
                Log.Info($"[{name}] Slot {slot.SlotId} thread bitti.");
                done.Set();
            }
        })
        { IsBackground = true, Name = $"Slot-{slot.SlotId}" };
        thread.Start();

        Log.Info($"[{name}] Slot {slot.SlotId} Wait({SlotTimeoutMs}ms) başlıyor...");
        if (done.Wait(SlotTimeoutMs))
        {
            Log.Info($"[{name}] Slot {slot.SlotId} zamanında döndü.");
            // Rethrows the worker's exception on this thread; throw with a variable replaces its
            // stack trace.
            if (error is not null) throw error;
            return result;
        }

        Log.Warn($"[{name}] Slot {slot.SlotId} timeout ({SlotTimeoutMs}ms), atlanıyor.");
        // Returns null rather than an empty list so the caller can tell a timeout from a slot with
        // no certificates.
        return null;
    }

    private static List<CertificateInfo> ReadSlot(string name, string dll, AppType appType, ISlot slot)
    {
        var certs = new List<CertificateInfo>();

        ITokenInfo tokenInfo;
        try
        {
            // A failure to read token info, an uninitialized token or a session that cannot open
            // each give an empty list rather than an exception.
            tokenInfo = slot.GetTokenInfo();
        }
        catch (Pkcs11Exception)
        {
            return certs; // slot hatası (token yok/çıkarılmış)
        }

        if (!tokenInfo.TokenFlags.TokenInitialized)
        {
            return certs;
        }

        ISession session;
        try
        {
            // Read-only and without login, so only objects visible without a PIN are found.
            session = slot.OpenSession(SessionType.ReadOnly);
        }
        catch (Pkcs11Exception ex)
        {
            Log.Warn($"[{name}] Slot {slot.SlotId} açılamadı ({ex.RV}), atlanıyor.");
            return certs;
        }

        // The session is closed after the loop; the X509Certificate2 objects built from copied
        // bytes stay usable.
        using (session)
        {
            var objAttrs = new List<IObjectAttribute>
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
            };

            foreach (var certHandle in session.FindAllObjects(objAttrs))
            {
                // Values come back in request order, so index 0 is the certificate DER and index 1
                // is the object ID.
                var attributes = session.GetAttributeValue(
                    certHandle,
                    new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });

                var valueBytes = attributes[0].GetValueAsByteArray();
                // Certificate objects with no value are skipped; a value that fails to parse on
                // the next line throws and aborts the slot.
                if (valueBytes is null || valueBytes.Length == 0)
                {
                    continue;
                }

                var x509 = new X509Certificate2(valueBytes);
                var idBytes = attributes[1].GetValueAsByteArray();

                var issuerStr = x509.GetNameInfo(X509NameType.SimpleName, forIssuer: true);

                Log.Info($"[{name}] Sertifika bulundu: {x509.GetNameInfo(X509NameType.SimpleName, false)} | Issuer: {issuerStr} | DLL: {Path.GetFileName(dll)}");

                certs.Add(new CertificateInfo
                {
                    Provider = name,
                    DllPath = dll,
                    AppType = appType,
                    SlotId = slot.SlotId,
                    CertificateId = idBytes is not null ? Convert.ToHexString(idBytes) : string.Empty,
                    Subject = x509.Subject,
                    CommonName = x509.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
                    Issuer = issuerStr,
                    SerialNumber = TryExtractSerialNumber(x509) ?? x509.SerialNumber,
                    NotBefore = x509.NotBefore,
                    NotAfter = x509.NotAfter,
                    X509 = x509
                });
            }
        }

        return certs;
    }

    private static void DisposeWithTimeout(IPkcs11Library library, string name)
    {
        Log.Info($"[{name}] Library dispose başlıyor...");
        var done = new ManualResetEventSlim(false);
        // Dispose errors are swallowed, and done is set in finally so the wait always ends.
        var thread = new Thread(() => { try { library.Dispose(); } catch { } finally { done.Set(); } })
        {
            IsBackground = true,
            Name = $"Dispose-{name}"
        };
        thread.Start();

        if (done.Wait(DisposeTimeoutMs))
        {
            Log.Info($"[{name}] Library dispose tamamlandı.");
        }
        else
        {
            // The thread keeps running after this, and the caller continues without waiting for
            // the unload.
            Log.Warn($"[{name}] Library dispose timeout ({DisposeTimeoutMs}ms), bırakılıyor.");
        }
    }

    private static IPkcs11Library LoadLibraryWithRetry(string dllPath, AppType appType)
    {
        var factories = new Pkcs11InteropFactories();
        for (var attempt = 1; attempt <= MaxRetries; attempt++)
        {
            IPkcs11Library? tempLibrary = null;
            try
            {
                Log.Info($"PKCS11 {Path.GetFileName(dllPath)} yükleniyor ({appType}, deneme {attempt}/{MaxRetries})...");
                IPkcs11Library? loadedLib = null;
                int slotCount = 0;
                Exception? loadError = null;
                var loadDone = new ManualResetEventSlim(false);
                // Load and first slot enumeration both run on this worker, so a hang in either
                // counts against LibraryLoadTimeoutMs.
                var thread = new Thread(() =>
                {
                    try
                    {
                        loadedLib = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, dllPath, appType);
                        // The count is used only in the log, but the call also fails the attempt
                        // for a driver that loads yet cannot list slots.
                        slotCount = loadedLib.GetSlotList(SlotsType.WithTokenPresent).Count;
                    }
                    catch (Exception ex) { loadError = ex; }
                    finally { loadDone.Set(); }
                })
                { IsBackground = true, Name = $"Load-{Path.GetFileName(dllPath)}" };
                thread.Start();

                // With three timeouts the worst case is 5000 + 800 + 5000 + 800 + 5000 = 16600 ms
                // before ERR_DRIVER_LOAD_FAILED.
                if (!loadDone.Wait(LibraryLoadTimeoutMs))
                {
                    Log.Warn($"PKCS11 {Path.GetFileName(dllPath)} yükleme timeout ({LibraryLoadTimeoutMs}ms), deneme {attempt}/{MaxRetries}");
                    if (attempt < MaxRetries) { Thread.Sleep(RetryDelayMs); continue; }
                    // The second catch excludes SigningException, so this reaches the caller
                    // without being wrapped.
                    throw new SigningException(500, "ERR_DRIVER_LOAD_FAILED",
                        $"PKCS#11 sürücüsü yüklenemedi ({Path.GetFileName(dllPath)}): timeout");
                }
                // Assigned before rethrowing so that a library that loaded but failed GetSlotList
                // is disposed by the handlers below.
                tempLibrary = loadedLib;
                if (loadError is not null) throw loadError;
                Log.Info($"PKCS11 {Path.GetFileName(dllPath)} başarılı ({appType}) - {slotCount} slot bulundu");
                return tempLibrary!;
            }
            catch (Pkcs11Exception ex) when ((ex.RV == CKR.CKR_CRYPTOKI_NOT_INITIALIZED ||
                                              ex.RV == CKR.CKR_DEVICE_ERROR ||
                                              ex.RV == CKR.CKR_ARGUMENTS_BAD ||
                                              ex.RV == CKR.CKR_FUNCTION_FAILED) && attempt < MaxRetries)
            {
                // These four return values are retried only while attempts remain; on the last
                // attempt they fall to the next handler and are wrapped.
                tempLibrary?.Dispose();
                Log.Warn($"PKCS11 ({Path.GetFileName(dllPath)}): {ex.RV}, yeniden deneniyor ({attempt}/{MaxRetries})...");
                Thread.Sleep(RetryDelayMs);
                continue;
            }
            catch (Exception ex) when (ex is not SigningException)
            {
                tempLibrary?.Dispose();
                // Logs the type, inner exception, CKR code, path, file existence and stack trace
                // before wrapping, since the wrapped message keeps only ex.Message.
                Log.Error($"PKCS11 ({Path.GetFileName(dllPath)}): {ex.GetType().Name}: {ex.Message}");
                if (ex.InnerException is not null)
                    Log.Error($"  InnerException: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                if (ex is Pkcs11Exception pkEx)
                    Log.Error($"  CKR kodu: {pkEx.RV}");
                Log.Error($"  DLL yolu: {dllPath}");
                Log.Error($"  DLL mevcut: {File.Exists(dllPath)}");
                Log.Error($"  StackTrace: {ex.StackTrace}");
                throw new SigningException(500, "ERR_DRIVER_LOAD_FAILED",
                    $"PKCS#11 sürücüsü yüklenemedi ({Path.GetFileName(dllPath)}): {ex.Message}");
            }
        }

        throw new SigningException(500, "ERR_DRIVER_LOAD_FAILED", "PKCS#11 sürücüsü başlatılamadı. Dongle bağlantısını kontrol edin.");
    }

    private static string? TryExtractSerialNumber(X509Certificate2 cert)
    {
        // Splits the subject on commas, trims the parts, drops empty ones and returns the value of
        // the first part starting with SERIALNUMBER=, ignoring case, or null if there is none.
        // Example: "CN=Test, SERIALNUMBER=12345, C=TR" gives "12345".
        foreach (var part in cert.Subject.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith("SERIALNUMBER=", StringComparison.OrdinalIgnoreCase))
            {
                return part["SERIALNUMBER=".Length..];
            }
        }
        return null;
    }
}

/*
 * Holds one certificate found on a token. It records where the certificate was found (slot, object
 * id, driver path, app type), display fields taken from it, and the parsed certificate.
 */
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;

namespace EImza.Models;

public class CertificateInfo
{
    public ulong SlotId { get; set; }
    public string CertificateId { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string DllPath { get; set; } = string.Empty;
    public AppType AppType { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string CommonName { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    /// <summary>
    /// Both the worker and the client fill this by parsing base64-encoded raw certificate bytes.
    /// </summary>
    public X509Certificate2 X509 { get; set; } = null!;
}

/*
 * Pairs a loaded PKCS#11 library with a session on it, both init-only.
 */
using Net.Pkcs11Interop.HighLevelAPI;

namespace EImza.Models;

public class SigningSession
{
    public IPkcs11Library Library { get; init; } = null!;
    public ISession Session { get; init; } = null!;
}

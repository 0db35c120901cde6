namespace EImza.Pkcs11;

/// <summary>
/// PKCS#11 return values that Pkcs11Provider compares as int.
/// </summary>
public static class Pkcs11Constants
{
    public const int CKR_TOKEN_NOT_PRESENT = 0xE0;
    public const int CKR_USER_NOT_LOGGED_IN = 0x101;
    public const int CKR_CRYPTOKI_NOT_INITIALIZED = 0x190;
}

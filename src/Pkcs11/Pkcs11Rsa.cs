/*
 * Exposes an RSA private key held on the token as .NET's RSA type, so callers such as CmsSigner
 * can sign through PKCS#11. Signing builds a DigestInfo and passes it to the token's raw PKCS#1
 * mechanism. Verification, encryption and export go to the certificate's public key, while
 * decryption and import throw.
 */
using System.Security.Cryptography;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EImza.Pkcs11;

internal sealed class Pkcs11Rsa : RSA
{
    private readonly ISession _session;
    private readonly IObjectHandle _privateKey;
    private readonly RSA _pub;

    /// <summary>
    /// The session and handle are borrowed and stay valid only while the caller keeps that session
    /// open.
    /// </summary>
    public Pkcs11Rsa(ISession session, IObjectHandle privateKey, RSA publicKey)
    {
        _session = session;
        _privateKey = privateKey;
        _pub = publicKey;
        // Set so KeySize reports the public key's size, which callers use to size signatures.
        KeySizeValue = publicKey.KeySize;
    }

    public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (padding != RSASignaturePadding.Pkcs1)
        {
            throw new NotSupportedException("Sadece PKCS#1 v1.5 destekleniyor.");
        }

        var digestInfo = BuildDigestInfo(hash, hashAlgorithm);
        // CKM_RSA_PKCS does the PKCS#1 v1.5 padding on the token but not the hashing or DigestInfo
        // encoding, so the DigestInfo is built here.
        var mech = _session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
        return _session.Sign(mech, _privateKey, digestInfo);
    }

    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        return _pub.VerifyHash(hash, signature, hashAlgorithm, padding);
    }

    public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding)
    {
        return _pub.Encrypt(data, padding);
    }

    public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
    {
        throw new NotSupportedException("Private key token içinde, decrypt desteklenmiyor.");
    }

    public override RSAParameters ExportParameters(bool includePrivateParameters)
    {
        // Returns only public parameters, even when private ones are requested.
        return _pub.ExportParameters(false);
    }

    public override void ImportParameters(RSAParameters parameters)
    {
        throw new NotSupportedException();
    }

    private static byte[] BuildDigestInfo(byte[] hash, HashAlgorithmName algorithm)
    {
        // The prefix is chosen by the exact, case-sensitive algorithm name; any other name throws.
        byte[] prefix = algorithm.Name switch
        {
            "SHA256" => new byte[]
            {
                0x30, 0x31, 0x30, 0x0D, 0x06, 0x09,
                0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01,
                0x05, 0x00, 0x04, 0x20
            },
            "SHA384" => new byte[]
            {
                0x30, 0x41, 0x30, 0x0D, 0x06, 0x09,
                0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x02,
                0x05, 0x00, 0x04, 0x30
            },
            "SHA512" => new byte[]
            {
                0x30, 0x51, 0x30, 0x0D, 0x06, 0x09,
                0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03,
                0x05, 0x00, 0x04, 0x40
            },
            _ => throw new NotSupportedException($"Desteklenmeyen hash algoritması: {algorithm.Name}")
        };

        // Example: the SHA256 prefix is 19 bytes, and with a 32-byte hash the DigestInfo is 51
        // bytes.
        var result = new byte[prefix.Length + hash.Length];
        Buffer.BlockCopy(prefix, 0, result, 0, prefix.Length);
        Buffer.BlockCopy(hash, 0, result, prefix.Length, hash.Length);
        return result;
    }
}

/*
 * Wraps a private key on a PKCS#11 token as an ECDsa, so that signing runs on the token through
 * the given session while verification and parameter export use a software public key. Signatures
 * are returned in IEEE P1363 fixed-field r||s form, and DER output from the driver is converted to
 * that form.
 */
using System;
using System.Security.Cryptography;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace EImza.Pkcs11;

internal sealed class Pkcs11Ecdsa : ECDsa
{
    private readonly ISession _session;
    private readonly IObjectHandle _privateKey;
    private readonly ECDsa _pub;

    public Pkcs11Ecdsa(ISession session, IObjectHandle privateKey, ECDsa publicKey)
    {
        _session = session;
        _privateKey = privateKey;
        _pub = publicKey;
        // The key size is taken from the public key, and ConvertToIeeeP1363 derives the field size
        // from it.
        KeySizeValue = publicKey.KeySize;
    }

    public override byte[] SignHash(byte[] hash)
    {
        // CKM_ECDSA signs the supplied bytes as given, with no hashing on the token.
        var mechanism = _session.Factories.MechanismFactory.Create(CKM.CKM_ECDSA);
        var rawSignature = _session.Sign(mechanism, _privateKey, hash);
        return ConvertToIeeeP1363(rawSignature);
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        // The P1363 format matches what SignHash returns.
        return _pub.VerifyHash(hash, signature, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public override ECParameters ExportExplicitParameters(bool includePrivateParameters)
    {
        // The argument is ignored, so private parameters are never exported.
        return _pub.ExportExplicitParameters(false);
    }

    public override ECParameters ExportParameters(bool includePrivateParameters)
    {
        return _pub.ExportParameters(false);
    }

    public override void ImportParameters(ECParameters parameters)
    {
        throw new NotSupportedException();
    }

    private byte[] ConvertToIeeeP1363(byte[] signature)
    {
        // Rounds bits up to whole bytes: 256 gives 32, 521 gives (521+7)/8 = 66, so a P1363
        // signature is 132 bytes.
        int fieldSize = (KeySize + 7) / 8;

        // Some drivers return IEEE P1363 format directly
        if (signature.Length == fieldSize * 2)
            return signature;

        // DER format: 0x30 [len] 0x02 [rlen] [r] 0x02 [slen] [s]
        if (signature.Length > 2 && signature[0] == 0x30)
            return DecodeDerToIeeeP1363(signature, fieldSize);

        // Any other layout is returned unchanged.
        return signature;
    }

    private static byte[] DecodeDerToIeeeP1363(byte[] der, int fieldSize)
    {
        var result = new byte[fieldSize * 2];
        int offset = 2; // skip 30 [len]

        // If length > 127, multi-byte length — skip it
        if (der[1] > 0x80)
            offset += der[1] - 0x80;

        // Read r
        if (der[offset] != 0x02) throw new CryptographicException("Geçersiz DER ECDSA imza formatı.");
        offset++;
        // The length is read as a single byte, and r is a view into der with no copy made.
        byte rLen = der[offset++];
        var r = der.AsSpan(offset, rLen);
        offset += rLen;

        // Read s
        if (der[offset] != 0x02) throw new CryptographicException("Geçersiz DER ECDSA imza formatı.");
        offset++;
        byte sLen = der[offset++];
        var s = der.AsSpan(offset, sLen);

        // Remove leading zero padding (for sign bit)
        if (r.Length > fieldSize && r[0] == 0) r = r[1..];
        if (s.Length > fieldSize && s[0] == 0) s = s[1..];

        // Each integer is right-aligned in its half, with zero bytes padding the front: for
        // fieldSize 32, a 31-byte r starts at index 1 and a 32-byte s starts at 32.
        r.CopyTo(result.AsSpan(fieldSize - r.Length));
        s.CopyTo(result.AsSpan(fieldSize * 2 - s.Length));

        return result;
    }
}

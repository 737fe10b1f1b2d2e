using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using TalbeLio.Core.Link;

namespace TalbeLio.Core.Json;

/// <summary>
/// An Ed25519 verification key read from an SPKI PEM, with the id the caller names it by.
/// </summary>
public sealed class Ed25519PublicKey
{
    private readonly byte[] _key;

    private Ed25519PublicKey(byte[] key, string keyId) { _key = key; KeyId = keyId; }

    public string KeyId { get; }

    /// <summary>Parse a "BEGIN PUBLIC KEY" PEM holding an Ed25519 SubjectPublicKeyInfo; throws
    /// <see cref="FormatException"/> when it is not one.</summary>
    public static Ed25519PublicKey FromPem(string spkiPem, string keyId)
    {
        try
        {
            if (!PemEncoding.TryFind(spkiPem, out var fields) || spkiPem[fields.Label] != "PUBLIC KEY")
                throw new FormatException("not a PUBLIC KEY PEM");
            var der = Convert.FromBase64String(spkiPem[fields.Base64Data].ToString());
            if (PublicKeyFactory.CreateKey(der) is not Ed25519PublicKeyParameters key)
                throw new FormatException("PEM is not an Ed25519 public key");
            return new Ed25519PublicKey(key.GetEncoded(), keyId);
        }
        catch (Exception e) when (e is not FormatException and (ArgumentException or IOException or InvalidCastException or InvalidOperationException or SecurityUtilityException))
        {
            throw new FormatException("PEM is not an Ed25519 SPKI public key", e);
        }
    }

    /// <summary>Verify a 64-byte signature over <paramref name="message"/>; any other length is false.</summary>
    public bool Verify(byte[] message, byte[] signature64) => LinkCrypto.Ed25519Verify(_key, message, signature64);

    /// <summary>As <see cref="Verify"/>, with the signature in base64; bad base64 is false.</summary>
    public bool VerifyBase64(byte[] message, string signatureBase64)
    {
        byte[] sig;
        try { sig = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return false; }
        return Verify(message, sig);
    }
}

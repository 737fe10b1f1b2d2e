/*
 * Implements the link's cryptographic building blocks: X25519 key agreement, Ed25519 signing,
 * SHA-256 hashing and fingerprints, an HKDF key schedule over a handshake transcript,
 * ChaCha20-Poly1305 frames, and truncated HMAC tags over content hashes. The pieces chain
 * together. The X25519 secret, a pairing secret and the transcript hash feed DeriveSessionKeys.
 * Sealed frames take their nonce from their own sequence number, so each sequence number must be
 * used only once per key. The only shared state is the static random source used when a fresh
 * private key is generated.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace TalbeLio.Core.Link;

/// <summary>X25519 + Ed25519 + ChaCha20-Poly1305 + HKDF-SHA256. The primitives come from
/// libraries and are not reinvented here.</summary>
public static class LinkCrypto
{
    /// <summary>
    /// Length in bytes of the truncated HMAC tags produced by PartialTag and FullTag.
    /// </summary>
    public const int TagLength = 16;
    /// <summary>
    /// Number of leading SHA-256 bytes kept by Fingerprint.
    /// </summary>
    public const int FingerprintLength = 16;
    /// <summary>
    /// Length of the Poly1305 tag that follows the ciphertext in every frame.
    /// </summary>
    public const int AeadTag = 16;
    /// <summary>
    /// Bytes of frame header bound as associated data: the 4-byte length plus the 8-byte sequence
    /// number.
    /// </summary>
    public const int EncryptedHeader = 12;

    /// <summary>
    /// BouncyCastle random source, used only when a key-pair method must generate a new private
    /// key.
    /// </summary>
    private static readonly SecureRandom Random = new();

    public static byte[] RandomBytes(int n) => RandomNumberGenerator.GetBytes(n);

    // --- keys ---

    public static RawKeyPair X25519KeyPair(byte[]? privateKey = null)
    {
        // With no argument a fresh key is generated; otherwise the supplied bytes, read from
        // offset 0, become the private key.
        var priv = privateKey == null ? new X25519PrivateKeyParameters(Random) : new X25519PrivateKeyParameters(privateKey, 0);
        return new RawKeyPair(priv.GetEncoded(), priv.GeneratePublicKey().GetEncoded());
    }

    public static byte[] X25519(byte[] privateKey, byte[] peerPublic)
    {
        // A wrong length surfaces as a LinkException with code weak-key, the same error raised for
        // a failed or degenerate agreement.
        if (privateKey.Length != 32 || peerPublic.Length != 32) { throw new LinkException("weak-key", "bad X25519 key length"); }
        var output = new byte[32];
        try
        {
            new X25519PrivateKeyParameters(privateKey, 0).GenerateSecret(new X25519PublicKeyParameters(peerPublic, 0), output, 0);
        }
        catch (InvalidOperationException)
        {
            throw new LinkException("weak-key", "X25519 failed");
        }
        // A low-order peer public key yields an all-zero shared secret, so rejecting it keeps a
        // peer from forcing a predictable secret.
        if (output.All(b => b == 0)) { throw new LinkException("weak-key", "all-zero X25519 output"); }
        return output;
    }

    public static RawKeyPair Ed25519KeyPair(byte[]? seed = null)
    {
        // With no seed a fresh key is generated; otherwise the supplied seed, read from offset 0,
        // is used.
        var priv = seed == null ? new Ed25519PrivateKeyParameters(Random) : new Ed25519PrivateKeyParameters(seed, 0);
        return new RawKeyPair(priv.GetEncoded(), priv.GeneratePublicKey().GetEncoded());
    }

    /// <summary>
    /// Expects the encoded private key that Ed25519KeyPair returns as its first value, and returns
    /// a 64-byte signature.
    /// </summary>
    public static byte[] Ed25519Sign(byte[] seed, byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(seed, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public static bool Ed25519Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Malformed lengths return false rather than throwing, so callers handle them exactly like
        // a bad signature.
        if (publicKey.Length != 32 || signature.Length != 64) { return false; }
        try
        {
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    }

    // --- hashes ---

    public static byte[] Sha256(params byte[][] parts)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Parts are hashed back to back with no separators, so callers that need unambiguous
        // boundaries add their own length prefixes, as TranscriptHash does.
        foreach (var part in parts) { hash.AppendData(part); }
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// For example, a 32-byte public key yields the first 16 bytes of its SHA-256 digest.
    /// </summary>
    public static byte[] Fingerprint(byte[] publicKey) => Sha256(publicKey)[..FingerprintLength];

    /// <summary>
    /// Inputs of different lengths return false at once; equal-length inputs are compared in time
    /// independent of where they differ.
    /// </summary>
    public static bool CtEqual(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) =>
        a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);

    // --- key schedule ---

    public static byte[] TranscriptHash(byte[] helloBody, byte[] ackBody) =>
        Sha256(LinkEncoding.Ascii("SCL1 transcript"), LinkEncoding.U32Be((uint)helloBody.Length), helloBody, LinkEncoding.U32Be((uint)ackBody.Length), ackBody);

    public static SessionKeys DeriveSessionKeys(byte[] shared, byte[] pairingSecret, byte[] th)
    {
        // The X25519 secret is the input key material, the pairing secret is the salt, and the
        // label plus transcript hash is the info. The three keys therefore depend on both secrets
        // and on the exact handshake bytes.
        var okm = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 96, pairingSecret, LinkEncoding.Concat(LinkEncoding.Ascii("SCL1 session keys"), th));
        // Range slices copy into new arrays, which is why the 96-byte buffer can be wiped
        // immediately afterwards.
        var keys = new SessionKeys(okm[..32], okm[32..64], okm[64..96]);
        CryptographicOperations.ZeroMemory(okm);
        return keys;
    }

    /// <summary>
    /// The role byte makes the two sides' messages differ over the same transcript, so a value
    /// computed over one side's message does not match the other's.
    /// </summary>
    public static byte[] AuthMessage(char role, byte[] th) =>
        LinkEncoding.Concat(LinkEncoding.Ascii("SCL1 auth"), new[] { (byte)role }, th);

    // --- AEAD ---

    public static byte[] Nonce(ulong seq) => LinkEncoding.Concat(new byte[4], LinkEncoding.U64Be(seq));

    /// <summary>
    /// Frame layout is a 4-byte big-endian length n, an 8-byte sequence, the ciphertext, then a
    /// 16-byte tag, where n counts everything after the length field. For example, 10 bytes of
    /// plaintext give n = 34 and a 38-byte frame.
    /// </summary>
    public static byte[] SealFrame(byte[] key, ulong seq, byte[] plaintext)
    {
        var n = 8 + plaintext.Length + AeadTag;
        var frame = new byte[4 + n];
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(0, 4), (uint)n);
        BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(4, 8), seq);
        // The length and sequence are authenticated as associated data, so changing either makes
        // opening fail.
        var aad = frame.AsSpan(0, EncryptedHeader).ToArray();
        var ct = frame.AsSpan(EncryptedHeader, plaintext.Length);
        var tag = frame.AsSpan(EncryptedHeader + plaintext.Length, AeadTag);
        // The nonce is four zero bytes followed by the big-endian sequence, and encryption writes
        // directly into the frame's ciphertext and tag regions.
        Aead.Encrypt(key, Nonce(seq), plaintext, ct, tag, aad);
        return frame;
    }

    /// <summary>
    /// Takes a frame with its 4-byte length prefix removed, so the body length equals n and the AAD
    /// can be rebuilt exactly as SealFrame wrote it. The sequence is returned even when the tag
    /// fails, paired with a null plaintext.
    /// </summary>
    public static (ulong Seq, byte[]? Plaintext) OpenFrameBody(byte[] key, ReadOnlySpan<byte> body)
    {
        var seq = BinaryPrimitives.ReadUInt64BigEndian(body[..8]);
        var aad = LinkEncoding.Concat(LinkEncoding.U32Be((uint)body.Length), body[..8].ToArray());
        // The ciphertext is everything between the 8-byte sequence and the trailing 16-byte tag.
        var ct = body[8..^AeadTag];
        var tag = body[^AeadTag..];
        var plaintext = new byte[ct.Length];
        return Aead.Decrypt(key, Nonce(seq), ct, tag, plaintext, aad) ? (seq, plaintext) : (seq, null);
    }

    /// <summary>ChaCha20-Poly1305, IETF. BouncyCastle is the engine; when a platform exposes
    /// the native one, the native engine is preferred.</summary>
    private static class Aead
    {
        public static void Encrypt(byte[] key, byte[] nonce, ReadOnlySpan<byte> pt, Span<byte> ct, Span<byte> tag, byte[] aad)
        {
            // The platform engine is used when available. Both paths take the same inputs and
            // produce the same ciphertext and tag.
            if (ChaCha20Poly1305.IsSupported)
            {
                using var aead = new ChaCha20Poly1305(key);
                aead.Encrypt(nonce, pt, ct, tag, aad);
                return;
            }
            var cipher = new global::Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
            cipher.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce, aad));
            // BouncyCastle writes ciphertext and tag into one buffer of plaintext length plus 16,
            // which is then split into the caller's two spans.
            var buffer = new byte[cipher.GetOutputSize(pt.Length)];
            var p = cipher.ProcessBytes(pt.ToArray(), 0, pt.Length, buffer, 0);
            cipher.DoFinal(buffer, p);
            buffer.AsSpan(0, pt.Length).CopyTo(ct);
            buffer.AsSpan(pt.Length, AeadTag).CopyTo(tag);
        }

        public static bool Decrypt(byte[] key, byte[] nonce, ReadOnlySpan<byte> ct, ReadOnlySpan<byte> tag, Span<byte> pt, byte[] aad)
        {
            if (ChaCha20Poly1305.IsSupported)
            {
                using var aead = new ChaCha20Poly1305(key);
                try { aead.Decrypt(nonce, ct, tag, pt, aad); return true; }
                catch (AuthenticationTagMismatchException) { return false; }
            }
            var cipher = new global::Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
            cipher.Init(false, new AeadParameters(new KeyParameter(key), 128, nonce, aad));
            // BouncyCastle expects the tag appended to the ciphertext, so the two are joined
            // before decrypting.
            var joined = LinkEncoding.Concat(ct.ToArray(), tag.ToArray());
            var buffer = new byte[cipher.GetOutputSize(joined.Length)];
            try
            {
                var p = cipher.ProcessBytes(joined, 0, joined.Length, buffer, 0);
                cipher.DoFinal(buffer, p);
            }
            catch (Org.BouncyCastle.Crypto.InvalidCipherTextException) { return false; }
            // Plaintext is copied out only after DoFinal has verified the tag.
            buffer.AsSpan(0, pt.Length).CopyTo(pt);
            return true;
        }
    }

    // --- partial hashes for discovery ---

    public static byte[] PartialTag(byte[] kTag, char role, byte[] partialRaw) =>
        HMACSHA256.HashData(kTag, LinkEncoding.Concat(LinkEncoding.Ascii("SCL1 p"), RoleByte(role), partialRaw)).AsSpan(0, TagLength).ToArray();

    /// <remarks>Binds the object size, so a prefix hash cannot be replayed as the full hash.</remarks>
    public static byte[] FullTag(byte[] kTag, char role, long size, byte[] fullRaw) =>
        HMACSHA256.HashData(kTag, LinkEncoding.Concat(LinkEncoding.Ascii("SCL1 f"), RoleByte(role), LinkEncoding.U64Be((ulong)size), fullRaw)).AsSpan(0, TagLength).ToArray();

    /// <summary>
    /// Only 'I' and 'R' are accepted; any other role throws before an HMAC is computed. The byte
    /// keeps the two roles' tags distinct for the same hash.
    /// </summary>
    private static byte[] RoleByte(char role) =>
        role is 'I' or 'R' ? new[] { (byte)role } : throw new ArgumentOutOfRangeException(nameof(role), "role must be 'I' or 'R'");
}

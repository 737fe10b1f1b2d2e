using System.Security.Cryptography;

namespace TalbeLio.Core.Link;

/// <summary>A raw key pair.</summary>
public sealed record RawKeyPair(byte[] PrivateKey, byte[] PublicKey)
{
    /// <summary>Zero the private key.</summary>
    public void Wipe() => CryptographicOperations.ZeroMemory(PrivateKey);
}

/// <summary>
/// Per-session directional keys and a tag key.
/// </summary>
public sealed record SessionKeys(byte[] KI2R, byte[] KR2I, byte[] KTag)
{
    /// <summary>Zero all three keys (call when wiping the session).</summary>
    public void Wipe()
    {
        // Each key is zeroed in place; copies made elsewhere are not affected.
        CryptographicOperations.ZeroMemory(KI2R);
        CryptographicOperations.ZeroMemory(KR2I);
        CryptographicOperations.ZeroMemory(KTag);
    }
}

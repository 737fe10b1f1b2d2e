namespace TalbeLio.Core.Link;

/// <summary>Persistent device identity; the caller stores it.</summary>
public sealed record DeviceIdentity(string Name, RawKeyPair Keys)
{
    /// <summary>
    /// When a seed is given, the same seed yields the same key pair; without one a fresh pair is
    /// made.
    /// </summary>
    public static DeviceIdentity Create(string name, byte[]? seed = null)
    {
        // The name is validated with the QR rules up front, since a name the QR format rejects
        // could not be paired.
        if (!LinkQr.IsValidDeviceName(name)) throw new LinkException(LinkErrorCodes.Malformed, "device name");
        return new DeviceIdentity(name, LinkCrypto.Ed25519KeyPair(seed));
    }

    /// <summary>SHA-256(canonical long-term public identity key) — the stable per-device identifier.</summary>
    public byte[] Fingerprint => LinkCrypto.Fingerprint(Keys.PublicKey);
}

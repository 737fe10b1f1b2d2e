namespace TalbeLio.Core.Link;

/// <summary>
/// Per-deployment pinned-fingerprint storage (Trust On First Use). Callers supply one via
/// <see cref="HandshakeOptions.Pins"/>. No default file/global storage: pinning each peer's
/// fingerprint off the first (QR-authenticated) pairing is the MITM defense.
/// </summary>
public interface IPinStore
{
    /// <summary>The pinned fingerprint for <paramref name="peerName"/>, or <c>null</c> if unpinned.
    /// Returns null when no pin exists for the peer.</summary>
    byte[]? Get(string peerName);

    /// <summary>Pin <paramref name="fingerprint"/> for <paramref name="peerName"/> (copies defensively).</summary>
    void Set(string peerName, byte[] fingerprint);
}

/// <summary>Volatile in-memory pin store — for callers that don't persist peers across restarts (tests).</summary>
public sealed class MemoryPinStore : IPinStore
{
    /// <summary>
    /// Keys compare ordinally, so peer names differing only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, byte[]> _pins = new(StringComparer.Ordinal);
    public byte[]? Get(string peerName) => _pins.GetValueOrDefault(peerName);
    /// <summary>
    /// The fingerprint is copied so later changes to the caller's array cannot alter the pin.
    /// </summary>
    public void Set(string peerName, byte[] fingerprint) => _pins[peerName] = fingerprint.ToArray();
}

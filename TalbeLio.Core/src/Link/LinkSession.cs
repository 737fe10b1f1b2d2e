namespace TalbeLio.Core.Link;

/// <summary>
/// A completed link session over plain TCP, framed with <see cref="SecureChannel"/>.
/// App-layer AEAD request/response; no TLS/WebSocket/mDNS. Higher layers ride the
/// framed app messages. Dispose wipes keys.
/// </summary>
public sealed class LinkSession : IDisposable
{
    /// <summary>"initiator" (phone) or "responder" (PC)</summary>
    public string Role { get; }
    /// <summary>negotiated version</summary>
    public int Version { get; }
    /// <summary>SHA-256 of the version+role-bound transcript (32 bytes)</summary>
    public byte[] TranscriptHash { get; }
    /// <summary>
    /// Secret session key material; wiped by Dispose.
    /// </summary>
    public SessionKeys Keys { get; }
    public SecureChannel Channel { get; }
    /// <summary>authenticated (QR-checked by the initiator; signature and pin checked by the responder)</summary>
    public PeerInfo Peer { get; }

    /// <summary>
    /// The arrays are stored as passed, not copied, so the caller must not reuse or clear them.
    /// </summary>
    public LinkSession(string role, int version, byte[] th, SessionKeys keys, SecureChannel channel, PeerInfo peer)
    {
        Role = role; Version = version; TranscriptHash = th; Keys = keys; Channel = channel; Peer = peer;
    }

    public void Dispose()
    {
        // The channel is disposed before the keys are wiped, so nothing still using the channel
        // sees cleared keys.
        Channel.Dispose();
        Keys.Wipe();
    }
}

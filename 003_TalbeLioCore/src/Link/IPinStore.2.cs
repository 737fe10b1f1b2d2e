namespace TalbeLio.Core.Link;

/// <summary>
/// Persistent server-key pins, keyed by peer name.
/// </summary>
public interface IPinStore
{
    /// <summary>
    /// Returns null when no pin exists for the peer.
    /// </summary>
    byte[]? Get(string peerName);
    void Set(string peerName, byte[] fingerprint);
}

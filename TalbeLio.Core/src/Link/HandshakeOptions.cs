using System.Collections.Immutable;

namespace TalbeLio.Core.Link;

/// <summary>Options for <see cref="LinkHandshake.InitiateAsync"/> and <see cref="LinkHandshake.RespondAsync"/>.</summary>
public sealed class HandshakeOptions
{
    /// <summary>Pinned-fingerprint store (Trust On First Use). REQUIRED.</summary>
    public required IPinStore Pins { get; init; }
    /// <summary>When true, a differing pin is replaced (explicit user re-pair after a revoke) instead of failing closed.</summary>
    public bool AllowRepin { get; init; }
    /// <summary>A fixed ephemeral so retries keep an older QR retryable.</summary>
    public RawKeyPair? Ephemeral { get; init; }
    /// <summary>Fresh nonce, generated once per pairing session.</summary>
    public byte[]? Nonce { get; init; }
    /// <summary>Plaintext tap handed to the session's <see cref="SecureChannel.OnPlaintext"/>; null in normal operation.</summary>
    public Action<char, byte[]>? OnPlaintext { get; init; }
    /// <summary>
    /// Bounds the whole handshake, separately from the idle limit used after it completes.
    /// </summary>
    public TimeSpan HandshakeTimeout { get; init; } = LinkHandshake.DefaultHandshakeTimeout;
    /// <summary>
    /// The default is taken from SecureChannel, so the session keeps the channel's own idle limit
    /// unless overridden.
    /// </summary>
    public TimeSpan IdleTimeout { get; init; } = SecureChannel.DefaultIdleTimeout;
    /// <summary>
    /// Versions offered during negotiation; by default the handshake's own supported list.
    /// </summary>
    public IReadOnlyList<int> SupportedVersions { get; init; } = LinkHandshake.SupportedVersions;
    /// <summary>When set, a relay's claim is the only way a pairing is accepted.</summary>
    public LinkRendezvous? Rendezvous { get; init; }
    /// <summary>How long the responder waits for the relay's claim.</summary>
    public TimeSpan WaitTimeout { get; init; } = LinkHandshake.DefaultHandshakeTimeout;
}

/// <summary>A relay that routes pairings; its tracker answers whether a peer's claim was accepted.</summary>
public sealed record LinkRendezvous(IPairingClaimTracker Tracker);

public interface IPairingClaimTracker
{
    Task<AcceptEvent> AcceptClaimAsync(byte[] fingerprint, TimeSpan timeout, CancellationToken ct);
}

/// <summary>The outcome of waiting for a relay claim.</summary>
public class AcceptEvent
{
    public static readonly AcceptEvent Accepted = new(), TimedOut = new();
    public sealed class Aborted(AbortReason reason) : AcceptEvent { public AbortReason Reason { get; } = reason; }
}

public enum AbortReason { Sweep, Stop, Attempts, Failures }

/// <summary>Peer identity established at handshake; callers persist it per-deployment (there is no default peer file).</summary>
public sealed record PeerInfo(string Name, byte[] IdentityPublicKey, byte[] Fingerprint, bool FirstPairing);

namespace TalbeLio.Core.Link;

/// <summary>
/// A short-lived pairing offer: the Sender preserves the SAME ephemeral across QR regenerations so
/// an older QR stays retryable after a mismatch retry. Consumed by the host handshake. Holds live
/// ephemeral secret material — call <see cref="Revoke"/> once finished.
/// </summary>
public sealed class PairingOffer
{
    private readonly object _gate = new();
    /// <summary>
    /// All three fields change only under _gate, so claim, failure count and consumption stay
    /// consistent across threads.
    /// </summary>
    private int _attempts; private bool _consumed; private bool _inUse;

    internal PairingOffer(string qr, QrPayload payload, RawKeyPair eph, DeviceIdentity identity, int maxAttempts, DateTimeOffset createdAt)
    { Qr = qr; Payload = payload; Ephemeral = eph; Identity = identity; MaxAttempts = maxAttempts; CreatedAt = createdAt; }

    /// <summary>The Base64URL QR payload to display.</summary>
    public string Qr { get; }
    /// <summary>The parsed, version-checked QR payload.</summary>
    public QrPayload Payload { get; }
    /// <summary>The preserved ephemeral X25519 keypair (secret material).</summary>
    public RawKeyPair Ephemeral { get; }
    /// <summary>The Sender's long-term identity.</summary>
    public DeviceIdentity Identity { get; }
    /// <summary>Attempt budget before the offer becomes single-use-consumed.</summary>
    public int MaxAttempts { get; }
    public DateTimeOffset CreatedAt { get; }
    public int Attempts { get { lock (_gate) return _attempts; } }
    public bool Consumed { get { lock (_gate) return _consumed; } }
    /// <summary>How long the offer is accepted after <see cref="CreatedAt"/>; null never expires.</summary>
    public TimeSpan? Lifetime { get; init; }
    public bool Expired => Lifetime is { } l && DateTimeOffset.UtcNow - CreatedAt >= l;

    /// <summary>Count one pairing attempt; false once the offer is consumed or its attempts are spent.</summary>
    internal bool TryAttempt()
    {
        lock (_gate) { if (_consumed || _attempts >= MaxAttempts) return false; _attempts++; return true; }
    }

    internal void RecordFailure()
    {
        // Once attempts reach MaxAttempts the offer is consumed; with MaxAttempts of 3, the third
        // failure ends it.
        lock (_gate) { _attempts++; if (_attempts >= MaxAttempts) _consumed = true; }
    }

    /// <summary>True while a handshake against this offer is in-flight.</summary>
    public bool InUse { get { lock (_gate) return _inUse; } }

    /// <summary>Atomically claim the offer for one handshake; <paramref name="consumed"/> reflects the terminal state.</summary>
    internal bool TryAcquire(out bool consumed)
    {
        // Fails both when consumed and while another handshake holds it; consumed tells the caller
        // which case applied.
        lock (_gate) { consumed = _consumed; if (_consumed || _inUse) return false; _inUse = true; return true; }
    }
    /// <summary>Release the claim after a failed (retryable) handshake.</summary>
    internal void Release() { lock (_gate) _inUse = false; }
    /// <summary>Atomically consume the offer (one-shot privacy); false if already consumed.</summary>
    internal bool TryConsume()
    {
        // Returns true for exactly one caller, even when several race to consume.
        lock (_gate) { if (_consumed) return false; _consumed = true; return true; }
    }

    /// <summary>
    /// Terminally revoke an offer with no pending retry (e.g. the user declined a successful new
    /// identifier): marks it consumed and wipes its secret material. Atomic with handshake acquisition.
    /// </summary>
    public void Revoke()
    {
        // Marked consumed under the lock before wiping, so no new handshake can acquire the offer
        // once wiping starts.
        lock (_gate) _consumed = true;
        Ephemeral.Wipe();
        // The payload's S bytes are zeroed in place, so the offer's QR data is no longer usable
        // afterwards.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(Payload.S);
    }
}

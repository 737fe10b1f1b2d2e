using System.Buffers.Binary;

namespace TalbeLio.Core.Link;

/// <summary>
/// Length-prefixed framing over a byte stream (bridge-stub.js FramedConnection).
/// One outstanding read, one outstanding write. Makes no security decision:
/// anything malformed or failing is a fatal error for that connection.
/// </summary>
public sealed class FramedConnection : IDisposable
{
    /// <summary>
    /// 1 MiB cap on any frame body, checked from the length header before a body buffer is
    /// allocated.
    /// </summary>
    public const int MaxFrameBody = 1048576;
    public const int MaxHandshakeBody = 4096;
    /// <summary>
    /// Frame body limit plus 16 bytes of slack for an encrypted frame.
    /// </summary>
    public const int MaxBufferedBytes = MaxFrameBody + 16;
    private readonly Stream _stream;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private LinkException? _failure;
    private int _closed;

    private long _bytesSent;
    private long _bytesReceived;
    public long BytesSent => Interlocked.Read(ref _bytesSent);
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);

    public FramedConnection(Stream stream) { _stream = stream; }

    public LinkException? Failure => _failure;

    /// <summary>Raw frame bytes hook. Null in normal operation.</summary>
    public Action<byte[]>? Tap { get; set; }

    public async Task SendRawAsync(byte[] frame, CancellationToken ct = default)
    {
        // A connection that has already failed rethrows that same failure instead of touching the
        // stream.
        if (_failure is { } pre) throw pre;
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again under the lock, because another sender may have failed the connection
            // while this one was waiting.
            if (_failure is { } f) throw f;
            Tap?.Invoke(frame);
            await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
            // Counted only after the flush succeeds, so a failed write adds nothing.
            Interlocked.Add(ref _bytesSent, frame.Length);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // Any write failure is fatal: the connection is marked failed and closed, and later
            // sends rethrow this failure.
            throw Fail(new LinkException("closed", "write failed"));
        }
        finally { _sendLock.Release(); }
    }

    /// <summary>Builder form: the send-lock is taken first and the frame is built INSIDE it.
    /// Reserving a sequence number and building BEFORE acquiring the lock would let
    /// two concurrent senders reserve seq N and N+1 and write N+1 first — the peer's
    /// SecureChannel would then fail closed saying "reorder" on a perfectly healthy connection.
    /// Sequence == wire order is a property of the codec (like the desk's), not of its callers.</summary>
    internal async Task SendOrderedAsync(Func<byte[]> build, CancellationToken ct = default)
    {
        if (_failure is { } pre) throw pre;
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_failure is { } f) throw f;
            // The frame is built while the lock is held, so whatever state the builder advances
            // matches the order frames reach the wire.
            byte[] frame = build();
            Tap?.Invoke(frame);
            await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
            Interlocked.Add(ref _bytesSent, frame.Length);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            throw Fail(new LinkException("closed", "write failed"));
        }
        finally { _sendLock.Release(); }
    }

    public Task SendBodyAsync(byte[] body, CancellationToken ct = default)
    {
        // 4-byte big-endian length followed by the body; a 300-byte body becomes 00 00 01 2C plus
        // the 300 bytes.
        byte[] frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, (uint)body.Length);
        body.CopyTo(frame, 4);
        return SendRawAsync(frame, ct);
    }

    /// <summary>Next frame body. Length checked before the body is read; errors are fatal
    /// for the connection (bridge-stub.js:379).</summary>
    public async Task<byte[]> RecvBodyAsync(TimeSpan timeout, int max = MaxFrameBody,
        CancellationToken ct = default)
    {
        if (_failure is { } pre) throw pre;
        // The timeout covers the whole frame, header and body together, not each individual read.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            var header = new byte[4];
            int n = await ReadFullyAsync(header, cts.Token).ConfigureAwait(false);
            // Zero bytes at a frame boundary means a clean close; from one to three bytes means
            // the stream was cut mid-header.
            if (n == 0) throw new LinkException("closed", "peer closed");
            if (n < 4) throw new LinkException("truncated", $"{n} stray bytes");
            uint len = BinaryPrimitives.ReadUInt32BigEndian(header);
            // The hard cap is checked before the caller's max, so a huge length is reported
            // against MaxFrameBody.
            if (len > MaxFrameBody) throw new LinkException("frame-too-large", $"{len} > {MaxFrameBody}");
            // Empty frames are rejected; every valid frame carries at least one body byte.
            if (len == 0) throw new LinkException("malformed", "empty frame");
            if (len > (uint)max) throw new LinkException("frame-too-large", $"{len} > {max}");
            var body = new byte[(int)len];
            n = await ReadFullyAsync(body, cts.Token).ConfigureAwait(false);
            // Compared as unsigned so the check matches the uint length read from the header.
            if ((uint)n < len) throw new LinkException("truncated", "stream ended inside a frame");
            return body;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw Fail(new LinkException("timeout", $"no frame within {timeout.TotalMilliseconds:0} ms"));
        }
        catch (LinkException le) { throw Fail(le); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            throw Fail(new LinkException("closed", "connection lost"));
        }
    }

    private async Task<int> ReadFullyAsync(byte[] buf, CancellationToken ct)
    {
        // Returns fewer bytes than requested only at end of stream; callers tell truncation apart
        // from a clean close by the count.
        int got = 0;
        while (got < buf.Length)
        {
            int n = await _stream.ReadAsync(buf.AsMemory(got), ct).ConfigureAwait(false);
            if (n == 0) break;
            got += n;
            Interlocked.Add(ref _bytesReceived, n);
        }
        return got;
    }

    public LinkException Fail(LinkException e)
    {
        // The first failure wins; later callers get that stored failure back instead of their own.
        Interlocked.CompareExchange(ref _failure, e, null);
        Close();
        return _failure!;
    }

    public void Close()
    {
        // Idempotent: only the first call disposes the stream.
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        try { _stream.Dispose(); } catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    public void Dispose() => Close();
}

/// <summary>
/// Encrypted message channel: strict 64-bit sequence numbers, no read-ahead
/// (every guarantee in one place, bridge-stub.js:460-574).
/// </summary>
public sealed class SecureChannel : IDisposable
{
    /// <summary>
    /// Matches MaxFrameBody minus the 24-byte sequence and tag overhead the opener requires, so
    /// a sealed maximum message still fits in one frame.
    /// </summary>
    public const int MaxPlaintext = 1048552;
    /// <summary>
    /// Sending stops at 2^32 messages on a key; a new session is required after that.
    /// </summary>
    public const ulong MaxSeq = 1UL << 32;

    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(30);

    public FramedConnection Connection { get; }
    public TimeSpan IdleTimeout { get; }

    /// <summary>Plaintext tap ('o' outgoing / 'i' incoming) for the in-memory flight recorder
    /// and the transfer sender's per-generation on-wire ledger. Never persisted; null in normal
    /// operation.</summary>
    public Action<char, byte[]>? OnPlaintext { get; set; }

    private readonly byte[] _sendKey;
    private readonly byte[] _recvKey;
    private ulong _sendSeq;
    private ulong _recvSeq;

    public SecureChannel(FramedConnection conn, byte[] sendKey, byte[] recvKey, TimeSpan? idleTimeout = null)
    {
        Connection = conn; _sendKey = sendKey; _recvKey = recvKey;
        IdleTimeout = idleTimeout ?? DefaultIdleTimeout;
    }

    /// <summary>Verify the sequence prefix, then AEAD-open (bridge-stub.js:541). Static so tests
    /// can hit it without sockets.</summary>
    public static byte[] OpenSequenced(byte[] key, ulong expectedSeq, byte[] body)
    {
        // 8-byte sequence prefix plus at least 16 more bytes; anything shorter is malformed before
        // decryption is tried.
        if (body.Length < 24)
            throw new LinkException("malformed", "short encrypted frame");
        ulong seq = BinaryPrimitives.ReadUInt64BigEndian(body);
        // The sequence must equal the expected one exactly: lower is treated as replay, higher as
        // reorder, and there is no window for either.
        if (seq < expectedSeq) throw new LinkException("replay", $"seq {seq} < expected {expectedSeq}");
        if (seq > expectedSeq) throw new LinkException("reorder", $"seq {seq} > expected {expectedSeq}");
        var (_, pt) = LinkCrypto.OpenFrameBody(key, body);
        if (pt == null) throw new LinkException("decrypt-failed", $"frame {seq}");
        return pt;
    }

    /// <summary>Encode and seal in one builder, so two sender tasks cannot commit sequence
    /// numbers in one order and put frames on the wire in the other (bridge-stub.js:416).</summary>
    public Task SendAsync(IReadOnlyDictionary<string, object?> message, CancellationToken ct = default)
    {
        byte[] pt = LinkEncoding.Encode(message);
        if (pt.Length > MaxPlaintext)
            throw new LinkException("frame-too-large", $"plaintext {pt.Length}");
        return Connection.SendOrderedAsync(() =>
        {
            // Checked inside the builder, under the send lock, so the limit and the increment
            // cannot race.
            if (_sendSeq >= MaxSeq)
                throw new LinkException("malformed", "sequence space exhausted; start a new session");
            OnPlaintext?.Invoke('o', pt);
            byte[] frame = LinkCrypto.SealFrame(_sendKey, _sendSeq, pt);
            // Advanced only after sealing succeeds, so a throwing seal does not burn a number.
            _sendSeq++;
            return frame;
        }, ct);
    }

    /// <summary>Next message; a stray keepalive is re-armed transparently, an error message is
    /// surfaced (bridge-stub.js:509). <paramref name="firstFrameCode"/> names the "couldn't be
    /// decrypted" error for the first frame — the bridge checks the pairing id.</summary>
    public async Task<LinkMessage> RecvAsync(string firstFrameCode = "decrypt-failed",
        CancellationToken ct = default)
    {
        for (;;)
        {
            byte[] body = await Connection.RecvBodyAsync(IdleTimeout, ct: ct).ConfigureAwait(false);
            byte[] pt;
            try { pt = OpenSequenced(_recvKey, _recvSeq, body); }
            catch (LinkException e)
            {
                // Key mismatch on the first frame means the two ends are not in one pairing
                // session ("wrong-session"); afterwards it is an ordinary failure.
                var reported = e.Code == "decrypt-failed" && _recvSeq == 0
                    ? new LinkException(firstFrameCode, e.Message) : e;
                throw Connection.Fail(reported);
            }
            // Advanced before decoding; a message that decrypts but will not decode still fails
            // the connection.
            _recvSeq++;
            OnPlaintext?.Invoke('i', pt);
            LinkMessage msg;
            try { msg = LinkEncoding.Decode(pt); }
            catch (LinkException e) { throw Connection.Fail(e); }
            // Pings use up a sequence number but are never handed to the caller.
            if (msg.Type == "ping") { msg.Dispose(); continue; } // belongs to the keepalive
            if (msg.Type == "error")
            {
                string code = msg.StrOrNull("code") ?? "unknown";
                msg.Dispose();
                throw Connection.Fail(new LinkException("peer-error", code));
            }
            return msg;
        }
    }

    /// <summary>Best-effort error then close (bridge-stub.js:537).</summary>
    public async Task AbortAsync(string code)
    {
        // Any failure to send the error is ignored; the connection is closed either way.
        try { await SendAsync(LinkEncoding.Msg("error", ("code", code))).ConfigureAwait(false); }
        catch (LinkException) { }
        Connection.Close();
    }

    /// <summary>Writes a ping at IdleTimeout/3 (floor 50 ms, bridge-stub.js:519).</summary>
    public IDisposable StartKeepalive(TimeSpan? interval = null)
    {
        // With the 30 s default this pings every 10 s; short idle timeouts are floored at 50 ms.
        var period = interval ?? TimeSpan.FromMilliseconds(
            Math.Max(50, IdleTimeout.TotalMilliseconds / 3));
        return new Timer(_ =>
        {
            // Runs synchronously on a timer thread; send failures are swallowed and the timer
            // keeps firing until it is disposed.
            try { SendAsync(LinkEncoding.Msg("ping")).GetAwaiter().GetResult(); }
            catch (LinkException) { }
        }, null, period, period);
    }

    public void Dispose() => Connection.Close();
}

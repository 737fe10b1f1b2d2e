using TalbeLio.Core.Paths;

namespace TalbeLio.Core.Elevation;

/// <summary>
/// The mutation operations the helper knows how to perform through the shared storage layer. Kept behind
/// this seam because the implementations need Windows APIs and the storage layer's per-item
/// revalidation, while the request checks - nonce, sequence, request count and validation - are made in
/// <see cref="HelperServer"/> before any of these is called.
/// </summary>
public interface IHelperOperations
{
    Task<HelperResponse> CreateRestorePointAsync(ValidatedRestorePoint request, CancellationToken ct);
    Task<HelperResponse> SetMachineStartupApprovedAsync(ValidatedStartupChange request, CancellationToken ct);
    Task<HelperResponse> QuarantineAsync(ValidatedCleanup request, CancellationToken ct);
    Task<HelperResponse> RollbackAsync(ValidatedRollback request, CancellationToken ct);
    Task<HelperResponse> ListOperationsAsync(ValidatedListOperations request, CancellationToken ct);
    Task<HelperResponse> EnumerateVolumeSizesAsync(ValidatedVolumeEnumeration request, CancellationToken ct);
}

/// <summary>
/// Lets the helper re-check that a name-referenced startup entry still exists at its exact location.
/// </summary>
public interface IMachineStartupInventory
{
    bool Exists(MachineStartupLocation location, string name);
}

public enum MachineStartupLocation { Run, Run32, StartupFolder }

/// <summary>
/// Lets the elevated helper re-check, at processing time, that a drive letter still names a local
/// fixed NTFS volume.
/// </summary>
public interface IVolumeInventory
{
    bool IsLocalFixedNtfs(char driveLetter);
}

/// <summary>
/// Why the helper stopped reading frames. Lets the caller distinguish a clean shutdown from a stalled or abandoned peer,
/// which an exception would not: a client that opened the pipe and walked away is <see cref="ClientDisconnected"/>, and a
/// session with no activity at all is <see cref="IdleTimeout"/>.
/// </summary>
public enum HelperExitReason
{
    /// <summary>A well-formed, authorized shutdown request.</summary>
    Shutdown,
    /// <summary>The peer closed the stream before a shutdown request - it connected and went away without asking for one.</summary>
    ClientDisconnected,
    /// <summary>No frame arrived within the idle window.</summary>
    IdleTimeout,
    /// <summary>The session lifetime elapsed independent of activity - a bounded request cannot hold the channel indefinitely.</summary>
    LifetimeExceeded,
    /// <summary>The frame or its envelope was rejected; the session ends.</summary>
    ProtocolViolation,
    /// <summary>The host's cancellation token stopped the helper.</summary>
    Cancelled,
}

/// <summary>
/// The elevated child's server loop. A request is accepted only when: the version is supported, the nonce matches,
/// the sequence number is the next expected one in a strictly increasing sequence (replay/out-of-order is fatal -
/// such a frame is <i>provably</i> not from the legitimate peer, so the connection is dead),
/// the per-session request count hasn't been exceeded, and the request validates. The payload then goes to
/// <see cref="IHelperOperations"/>. A request that fails validation is answered with a typed error and logged;
/// an I/O, access or state exception in the operation answers with a typed failure and the session goes on,
/// while a cancellation ends it.
/// </summary>
public sealed class HelperServer
{
    private readonly HelperServerOptions _options;
    private readonly HelperRequestValidator _validator;
    private readonly IHelperOperations _operations;
    private long _lastSeq;
    private int _count;

    public HelperServer(HelperServerOptions options, HelperRequestValidator validator, IHelperOperations operations)
    {
        _options = options;
        _validator = validator;
        _operations = operations;
    }

    /// <summary>
    /// Serves one connection until a valid <c>shutdown</c> op, the idle timeout elapses with no frame, or the SESSION lifetime
    /// expires with no end having come first - never forever. Both bounds are derived from one <c>CancellationTokenSource</c>:
    /// the idle clock is a child token, reset after every frame; the lifetime clock is the parent, unaffected by how active
    /// the peer is - a pipe or channel left open is not evidence the lifetime should extend. Without that second bound a hung
    /// or misconfigured connection could hold the elevated process long after the parent had given up on it.
    /// </summary>
    public async Task<HelperExitReason> RunAsync(Stream stream, CancellationToken ct)
    {
        // The lifetime source takes the options' time provider, so a test clock can expire the
        // session bound without real waiting.
        using var lifetime = new CancellationTokenSource(_options.MaxLifetime, _options.Time);
        // Linking the host token lets the catch below tell a host stop apart from the lifetime
        // bound by checking each source separately.
        using var session = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        while (true)
        {
            byte[]? frame;
            // A fresh idle source per frame restarts the idle window after every frame; disposing
            // it each pass keeps no timers behind.
            using (var idle = CancellationTokenSource.CreateLinkedTokenSource(session.Token))
            {
                idle.CancelAfter(_options.IdleTimeout);
                try
                {
                    frame = await HelperCodec.ReadFrameAsync(stream, idle.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // The host asking the helper to stop is reported as such; anything else is one of the two bounds this
                    // session already carries.
                    if (ct.IsCancellationRequested) return HelperExitReason.Cancelled;
                    // Lifetime is checked before idle because both tokens fire the same exception;
                    // if lifetime has elapsed it wins.
                    return lifetime.IsCancellationRequested ? HelperExitReason.LifetimeExceeded : HelperExitReason.IdleTimeout;
                }
                catch (HelperProtocolException violation)
                {
                    // a torn frame is not retryable: answered once before the peer is dropped.
                    await TryRespond(stream, HelperResponse.Fail(0, violation.Code)).ConfigureAwait(false);
                    _options.Log?.Invoke("protocol violation: " + violation.Code);
                    return HelperExitReason.ProtocolViolation;
                }
                catch (IOException)
                {
                    return HelperExitReason.ClientDisconnected;
                }
            }
            // A null frame is a clean end of stream before any shutdown request.
            if (frame is null) return HelperExitReason.ClientDisconnected;

            // The session token, not the idle one, goes to the operation, so a long operation is
            // bound by lifetime and host cancellation but not by the idle window.
            var (response, exit) = await HandleFrameAsync(frame, session.Token).ConfigureAwait(false);
            // A reply that cannot be written ends the session even after a successful operation.
            if (!await TryRespond(stream, response).ConfigureAwait(false)) return HelperExitReason.ClientDisconnected;
            // Shutdown ends the loop only after its success reply has been written. An operation cut
            // short by the lifetime bound rather than by the host ends as LifetimeExceeded.
            if (exit is { } reason)
                return reason == HelperExitReason.Cancelled && !ct.IsCancellationRequested && lifetime.IsCancellationRequested
                    ? HelperExitReason.LifetimeExceeded : reason;
        }
    }

    /// <summary>
    /// Handles exactly one frame: decodes it, checks version, nonce, sequence and request count, validates it and
    /// dispatches it to the operations. Returns the response and, when the session has to end, why.
    /// </summary>
    public async Task<(HelperResponse Response, HelperExitReason? Exit)> HandleFrameAsync(byte[] body, CancellationToken ct)
    {
        HelperRequest request;
        try
        {
            request = HelperCodec.DecodeRequest(body);
        }
        catch (HelperProtocolException ex)
        {
            _options.Log?.Invoke($"rejected frame: {ex.Code}");
            // Sequence 0 is used because an undecodable frame has no trustworthy sequence number;
            // the client accepts 0 as a non-matching reply.
            return (HelperResponse.Fail(0, ex.Code), HelperExitReason.ProtocolViolation);
        }

        if (request.V != HelperProtocol.Version)
            return (HelperResponse.Fail(request.Seq, HelperErrors.UnsupportedVersion), HelperExitReason.ProtocolViolation);
        // The nonce is checked before the sequence so an unauthenticated frame never advances the
        // sequence counter.
        if (!HelperProtocol.NonceEquals(_options.Nonce, request.Nonce))
        {
            _options.Log?.Invoke("rejected: bad nonce");
            // The reply carries sequence 0, not the frame's, so a peer without the nonce learns
            // nothing it sent echoed back.
            return (HelperResponse.Fail(0, HelperErrors.BadNonce), HelperExitReason.ProtocolViolation);
        }
        // Only the exact next number passes: after seq 3, a repeated 3, a lower value or a jump to
        // 5 all end the session.
        if (request.Seq != _lastSeq + 1)
        {
            _options.Log?.Invoke($"rejected: replay/out-of-order seq {request.Seq} after {_lastSeq}");
            return (HelperResponse.Fail(request.Seq, HelperErrors.Replay), HelperExitReason.ProtocolViolation);
        }
        // The sequence advances before validation, so a rejected-but-authentic request still
        // consumes its number and the client's counter stays in step.
        _lastSeq = request.Seq;

        // Every authenticated frame counts, including pings and ones that later fail validation.
        _count++;
        if (_count > _options.MaxRequests)
            return (HelperResponse.Fail(request.Seq, HelperErrors.TooManyRequests), HelperExitReason.ProtocolViolation);

        var validated = _validator.Validate(request);
        if (!validated.Ok)
        {
            _options.Log?.Invoke($"seq {request.Seq} op {request.Op}: rejected {validated.Error} {validated.Detail}");
            // Validation failure answers with an error but returns no exit reason, so the session
            // continues.
            return (HelperResponse.Fail(request.Seq, validated.Error!, validated.Detail), null);
        }
        _options.Log?.Invoke($"seq {request.Seq} op {request.Op}: accepted");

        try
        {
            var response = validated.Value! switch
            {
                ValidatedPing p => HelperResponse.Success(p.Seq),
                ValidatedShutdown s => HelperResponse.Success(s.Seq),
                ValidatedRestorePoint r => await _operations.CreateRestorePointAsync(r, ct).ConfigureAwait(false),
                ValidatedStartupChange s => await _operations.SetMachineStartupApprovedAsync(s, ct).ConfigureAwait(false),
                ValidatedCleanup c => await _operations.QuarantineAsync(c, ct).ConfigureAwait(false),
                ValidatedRollback r => await _operations.RollbackAsync(r, ct).ConfigureAwait(false),
                ValidatedListOperations l => await _operations.ListOperationsAsync(l, ct).ConfigureAwait(false),
                ValidatedVolumeEnumeration v => HelperCodec.FitDirectories(await _operations.EnumerateVolumeSizesAsync(v, ct).ConfigureAwait(false)),
                _ => HelperResponse.Fail(request.Seq, HelperErrors.OpNotAllowed),
            };
            // The reply's sequence is always overwritten with the request's, whatever the
            // operation put there.
            response = response with { Seq = request.Seq };
            return (response, validated.Value is ValidatedShutdown ? HelperExitReason.Shutdown : null);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the session, unlike the I/O and access failures below, which keep
            // it open.
            return (HelperResponse.Fail(request.Seq, HelperErrors.Failed, "cancelled"), HelperExitReason.Cancelled);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or PlatformNotSupportedException)
        {
            _options.Log?.Invoke($"seq {request.Seq} op {request.Op}: failed {ex.GetType().Name}");
            // Only the exception type name is returned, keeping messages and paths out of the
            // reply; other exception types propagate out of the server.
            return (HelperResponse.Fail(request.Seq, HelperErrors.Failed, ex.GetType().Name), null);
        }
    }

    private static async Task<bool> TryRespond(Stream stream, HelperResponse response)
    {
        try
        {
            // The reply has to make it to a peer that may already be holding its handle open but not reading: bound the write
            // tightly enough that an abandoned peer cannot stall the server past its own deadline waiting for an ack.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            // A fixed ten-second bound, independent of the session tokens, so a reply may still be
            // written after the session has been cancelled.
            await HelperCodec.WriteFrameAsync(stream, HelperCodec.EncodeResponse(response), cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or NotSupportedException)
        {
            // Any write failure is reported as false so the loop treats the peer as disconnected
            // instead of throwing.
            return false;
        }
    }
}

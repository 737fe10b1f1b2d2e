/*
 * Defines the wire protocol for talking to an elevated helper. Each message is JSON, serialized
 * with shared options, and sent as a four-byte little-endian length followed by the body. A size
 * cap is enforced when encoding, when reading a frame and when decoding. Responses that carry
 * operation or directory lists can be trimmed before encoding so they fit one frame. Failures
 * surface as HelperProtocolException with a short code, and code outside this assembly cannot
 * construct the validated request records.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalbeLio.Core.Paths;
using TalbeLio.Core.Rules;
using TalbeLio.Core.Space;

namespace TalbeLio.Core.Elevation;

/// <summary>
/// Success and Fail stamp the current protocol version and echo the sequence number; the optional
/// payload fields stay null unless an initializer sets them.
/// </summary>
public sealed record HelperResponse(int V, long Seq, bool Ok)
{
    public string? Error { get; init; }
    public string? Detail { get; init; }
    public string? OperationId { get; init; }
    public string? Status { get; init; }
    public IReadOnlyList<HelperItemResult>? Items { get; init; }
    public IReadOnlyList<HelperOperationSummary>? Operations { get; init; }
    public IReadOnlyList<DirectorySize>? Directories { get; init; }
    public HelperVolumeSummary? VolumeSummary { get; init; }
    public static HelperResponse Success(long seq) => new(HelperProtocol.Version, seq, true);
    public static HelperResponse Fail(long seq, string error, string? detail = null) => new(HelperProtocol.Version, seq, false) { Error = error, Detail = detail };
}

public sealed class HelperProtocolException : Exception
{
    /// <summary>
    /// Code carries a short machine-readable category, "oversized" or "malformed" in this codec,
    /// kept apart from the human-readable message.
    /// </summary>
    public HelperProtocolException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}

public static class HelperCodec
{
    public static byte[] EncodeRequest(HelperRequest request) => Frame(JsonSerializer.SerializeToUtf8Bytes(request, HelperProtocol.Json));
    public static byte[] EncodeResponse(HelperResponse response) => Frame(JsonSerializer.SerializeToUtf8Bytes(response, HelperProtocol.Json));

    // Drops trailing operations in steps of an eighth until the serialized
    // response fits within the per-frame message cap.
    public static HelperResponse FitOperations(HelperResponse response)
    {
        if (response.Operations is null || response.Operations.Count == 0) return response;
        var all = response.Operations.ToList();
        while (all.Count > 0 && JsonSerializer.SerializeToUtf8Bytes(response with { Operations = all }, HelperProtocol.Json).Length > HelperProtocol.MaxFrameBytes)
            all.RemoveRange(Math.Max(0, all.Count - Math.Max(1, all.Count / 8)), Math.Max(1, all.Count / 8));
        return response with { Operations = all };
    }

    public static HelperResponse FitDirectories(HelperResponse response)
    {
        var directories = response.Directories;
        if (directories is null || directories.Count == 0) return response;
        // The count is capped before the serialize-and-trim loop, so trimming starts from at most
        // MaxVolumeDirectories entries.
        var all = directories.Take(HelperProtocol.MaxVolumeDirectories).ToList();
        while (all.Count > 0 && JsonSerializer.SerializeToUtf8Bytes(response with { Directories = all }, HelperProtocol.Json).Length > HelperProtocol.MaxFrameBytes)
            all.RemoveRange(Math.Max(0, all.Count - Math.Max(1, all.Count / 8)), Math.Max(1, all.Count / 8));
        return response with { Directories = all };
    }

    public static HelperRequest DecodeRequest(ReadOnlySpan<byte> json) => Decode<HelperRequest>(json);
    public static HelperResponse DecodeResponse(ReadOnlySpan<byte> json) => Decode<HelperResponse>(json);

    private static T Decode<T>(ReadOnlySpan<byte> json) where T : class
    {
        // The size check comes before parsing, so an oversized input is rejected without being
        // deserialized.
        if (json.Length > HelperProtocol.MaxFrameBytes) throw new HelperProtocolException("oversized", "frame too large");
        // A JSON literal null deserializes to null and is reported as malformed. Parser errors are
        // rewrapped with the same code, so callers handle a single exception type.
        try { return JsonSerializer.Deserialize<T>(json, HelperProtocol.Json) ?? throw new HelperProtocolException("malformed", "null message"); }
        catch (JsonException e) { throw new HelperProtocolException("malformed", e.Message); }
    }

    private static byte[] Frame(byte[] body)
    {
        // Capping output too keeps encoding consistent with ReadFrameAsync, which rejects any
        // longer frame.
        if (body.Length > HelperProtocol.MaxFrameBytes) throw new HelperProtocolException("oversized", "frame too large");
        var bytes = new byte[4 + body.Length];
        // The header holds only the body length, not these four bytes. For example, a 300-byte
        // body gives a 304-byte frame starting 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(bytes, body.Length);
        body.CopyTo(bytes, 4);
        return bytes;
    }

    // Reads exactly one frame. Returns null on clean EOF before any byte.
    public static async Task<byte[]?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        var got = 0;
        while (got < 4)
        {
            // ReadAsync may return fewer bytes than requested, so the header is accumulated across
            // reads.
            var n = await stream.ReadAsync(header.AsMemory(got), ct).ConfigureAwait(false);
            if (n == 0)
            {
                // End of stream before any header byte is a normal close, while end of stream
                // partway through the header is a protocol error.
                if (got == 0) return null;
                throw new HelperProtocolException("malformed", "truncated header");
            }
            got += n;
        }
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Zero and negative lengths get the same code as oversized ones and are rejected before
        // the body buffer is allocated.
        if (length <= 0 || length > HelperProtocol.MaxFrameBytes) throw new HelperProtocolException("oversized", $"frame length {length}");
        var body = new byte[length];
        // ReadExactlyAsync throws EndOfStreamException when the stream ends early, and that is
        // converted to a malformed error here.
        try { await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false); }
        catch (EndOfStreamException) { throw new HelperProtocolException("malformed", "truncated body"); }
        return body;
    }

    public static async Task WriteFrameAsync(Stream stream, byte[] frame, CancellationToken ct)
    {
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        // Flushing pushes the frame through any buffering so the peer can read it right away.
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}

/// <summary>
/// A request that survived validation against the fixed operation set and the helper's own
/// live rule pack.
/// </summary>
public abstract record ValidatedHelperRequest
{
    /// <summary>
    /// private protected limits derivation to this assembly, and each subtype's internal
    /// constructor limits creation to it as well.
    /// </summary>
    private protected ValidatedHelperRequest(long seq) => Seq = seq;
    public long Seq { get; }
}
public sealed record ValidatedPing : ValidatedHelperRequest
{
    internal ValidatedPing(long seq) : base(seq) { }
}
public sealed record ValidatedShutdown : ValidatedHelperRequest
{
    internal ValidatedShutdown(long seq) : base(seq) { }
}
public sealed record ValidatedRestorePoint : ValidatedHelperRequest
{
    internal ValidatedRestorePoint(long seq) : base(seq) { }
    /// <summary>
    /// The description is fixed, so a request cannot carry its own text.
    /// </summary>
    public string Description => "SafeCleanup";
}
/// <summary>Bound to an entry that exists in the helper's live startup inventory.</summary>
public sealed record ValidatedStartupChange : ValidatedHelperRequest
{
    internal ValidatedStartupChange(long seq, MachineStartupLocation location, string name, bool enabled) : base(seq)
    {
        Location = location;
        Name = name;
        Enabled = enabled;
    }
    public MachineStartupLocation Location { get; }
    public string Name { get; }
    public bool Enabled { get; }
}
// Cleanup request snapshot: caller path, its validation result, the matched
// allowlist target, and identity metadata captured at request validation.
public sealed record ValidatedCleanupItem(string Path, NormalizedPath Normalized, CompiledTarget Target, long Size, long MtimeTicks);

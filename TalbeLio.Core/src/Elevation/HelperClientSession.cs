namespace TalbeLio.Core.Elevation;

/// <summary>
/// The non-elevated parent's side: sends one request at a time over the already-authenticated
/// channel - monotonically increasing sequence numbers starting at 1, the session nonce copied into
/// every request - and returns one response at a time.
/// </summary>
public sealed class HelperClientSession
{
    private readonly Stream _stream;
    private readonly string _nonce;
    /// <summary>
    /// Starts at 0 so the first request carries 1, matching the server's initial expectation of
    /// last seq plus one.
    /// </summary>
    private long _seq;

    public HelperClientSession(Stream stream, string nonce)
    {
        _stream = stream;
        _nonce = nonce;
    }

    /// <summary>
    /// Stamps the protocol version, the session's own nonce and next sequence number into <c>template</c> (only <c>Op</c> and
    /// the operation's own fields need to be set by the caller) and awaits the reply. A response carrying another
    /// sequence number (other than 0) means the two ends have disagreed about the count - treated like any other
    /// protocol violation, not retried blindly.
    /// </summary>
    public async Task<HelperResponse> SendAsync(HelperRequest template, CancellationToken ct)
    {
        // The pre-increment happens before the write, so a failed send still consumes the number
        // and later requests would be rejected as out of order.
        var request = template with { V = HelperProtocol.Version, Nonce = _nonce, Seq = ++_seq };
        await HelperCodec.WriteFrameAsync(_stream, HelperCodec.EncodeRequest(request), ct).ConfigureAwait(false);
        var frame = await HelperCodec.ReadFrameAsync(_stream, ct).ConfigureAwait(false)
                    ?? throw new HelperProtocolException("malformed", "helper closed the connection");
        var response = HelperCodec.DecodeResponse(frame);
        // Sequence 0 is let through because the server answers undecodable frames and bad nonces
        // with 0.
        if (response.Seq != request.Seq && response.Seq != 0)
            throw new HelperProtocolException("replay", "response sequence mismatch");
        return response;
    }

    /// <summary>
    /// The request template for an operation. Callers fill in their own payload fields onto this value
    /// before handing it to <see cref="SendAsync"/>.
    /// </summary>
    public static HelperRequest Op(string op) => new(HelperProtocol.Version, string.Empty, 0, op);
}

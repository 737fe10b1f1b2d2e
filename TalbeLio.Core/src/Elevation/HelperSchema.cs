namespace TalbeLio.Core.Elevation;

/// <summary>
/// A request from the interactive app to the elevated helper. <see cref="V"/> is the
/// protocol version, <see cref="Nonce"/> identifies the session, <see cref="Seq"/> is
/// the message sequence number and <see cref="Op"/> names the requested operation.
/// The remaining properties are optional, operation-specific arguments.
/// </summary>
public sealed record HelperRequest(
    int V,
    string Nonce,
    long Seq,
    string Op)
{
    /// <summary>
    /// Null when the operation takes no rule; each optional argument is left unset unless the named
    /// operation reads it.
    /// </summary>
    public string? RuleId { get; init; }
    public IReadOnlyList<HelperFileItem>? Items { get; init; }
    public MachineStartupLocation? Location { get; init; }
    public string? Name { get; init; }
    public bool? Enabled { get; init; }
    public string? OperationId { get; init; }
    public string? Volume { get; init; }
}

/// <summary>The elevated helper's volume-stats result.</summary>
public sealed record HelperVolumeSummary(long Bytes, long Files, long CloudPlaceholders, long Unsized);

/// <summary>One per-path outcome of a helper clean/restore/purge.</summary>
public sealed record HelperItemResult(string Path, string Outcome, string? Detail = null);

/// <summary>One direct clean operation in a helper restore listing.</summary>
public sealed record HelperOperationSummary(
    string OperationId,
    string StartedAt,
    string Status,
    long ItemCount,
    long Restorable,
    long Bytes)
{
    /// <summary>
    /// Null while the operation has not finished; StartedAt and FinishedAt travel as strings, not
    /// parsed times.
    /// </summary>
    public string? FinishedAt { get; init; }
    /// <summary>
    /// Null means no rule list was sent, which differs from an empty list.
    /// </summary>
    public IReadOnlyList<string>? RuleIds { get; init; }
}

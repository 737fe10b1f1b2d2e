namespace TalbeLio.Core.Link;

/// <summary>
/// A deletion suggestion. Never autonomous: a suggestion is a review item and is not
/// selected automatically.
/// </summary>
public sealed record RemovalSuggestion(
    IReadOnlyList<string> LocalIds,
    long Size,
    long ReclaimableBytes,
    bool HardLinked)
{
    /// <summary>
    /// These values are fixed: every suggestion is a review item and is never auto-selected,
    /// whatever its data.
    /// </summary>
    public string Risk => "review";
    public bool AutoSelected => false;
    public string Reason => "peer-has-verified-copy";
}

/// <summary>A duplicate match between the sender's inventory entry and a local object.</summary>
public sealed record DedupeMatch(
    IReadOnlyList<string> LocalIds, long Size, bool HardLinked);

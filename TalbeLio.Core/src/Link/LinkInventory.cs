namespace TalbeLio.Core.Link;

/// <summary>An object-level duplicate slot: N hard links to one piece of content count as one.</summary>
public sealed class LinkInventoryEntry
{
    /// <summary>
    /// One entry can stand for several local ids that are hard links to the same object.
    /// </summary>
    public required List<string> LocalIds { get; init; }
    public required long Size { get; init; }
    public required byte[] Partial { get; init; }
    /// <summary>
    /// Full stays null until computed, because only the partial hash is advertised up front.
    /// </summary>
    public byte[]? Full { get; set; }
    public bool HardLinked { get; set; }

    /// <summary>
    /// Computes the full hash from file data. <see langword="null"/> marks an object the sender
    /// cannot vouch for.
    /// </summary>
    public Func<CancellationToken, Task<byte[]>>? ComputeFull { get; init; }
}

/// <summary>
/// What the sender advertises in its Inventory, with the paths it skipped and why.
/// </summary>
public sealed record LinkInventory(
    IReadOnlyList<LinkInventoryEntry> Entries,
    IReadOnlyList<(string RelativePath, string Reason)> Skipped);

/*
 * Immutable records report the results of quarantine operations per item and per operation, plus
 * the restores done by rollback and recovery.
 */
namespace TalbeLio.Engine.Cleanup;

public sealed record ItemResult(
    int Seq,
    string Path,
    ItemOutcome Outcome,
    string? Detail = null);

public sealed record OperationResult(
    string OperationId,
    string Status,
    IReadOnlyList<ItemResult> Items,
    long Bytes)
{
    public long? MeasuredFreedBytes { get; init; }
    public long? FreeBytesBefore { get; init; }
    public long? FreeBytesAfter { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset FinishedAt { get; init; }
    /// <summary>Items successfully moved to quarantine.</summary>
    public int Moved => Items.Count(i => i.Outcome == ItemOutcome.Quarantined);
    /// <summary>
    /// Counts every outcome other than Quarantined, so Moved plus Skipped always equals
    /// Items.Count.
    /// </summary>
    public int Skipped => Items.Count(i => i.Outcome != ItemOutcome.Quarantined);
}

public sealed record RestoreItemResult(
    int Seq,
    string OriginalPath,
    string? RestoredTo,
    RestoreOutcome Outcome,
    string? Detail = null);

public sealed record RollbackResult(string OperationId, IReadOnlyList<RestoreItemResult> Items)
{
    /// <summary>
    /// Items already restored count as success, and an empty Items list yields true because All
    /// holds on an empty sequence.
    /// </summary>
    public bool Complete => Items.All(i =>
        i.Outcome is RestoreOutcome.Restored or RestoreOutcome.AlreadyRestored);
}

public sealed record RecoveryResult(
    IReadOnlyList<string> RecoveredOperations,
    IReadOnlyList<RollbackResult> Rollbacks);

using System.Collections.Concurrent;
using System.Globalization;
using TalbeLio.Core.Model;

namespace TalbeLio.Engine.Cleanup;

/// <summary>
/// Per-file state as reconstructed from the journal.
/// <para>
/// States follow the journal: <c>moved</c> for cleanup and
/// <c>restoreIntended → restored</c> for undo; <c>skipped</c>,
/// <c>restoreSkipped</c> and <c>purged</c> are terminal.
/// </para>
/// </summary>
public sealed class ItemStateInfo
{
    public required JournalRecord Intent { get; init; }
    public ItemState State { get; set; }
    public string? RestoredTo { get; set; }
    public string? Reason { get; set; }
    public bool Copied { get; set; }
}

/// <summary>The reconstructed view of one operation.</summary>
public sealed class OperationState
{
    public required string OperationId { get; init; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string? Status { get; set; }

    public SortedDictionary<int, ItemStateInfo> Items { get; } = new();

    public bool IsOpen => FinishedAt is null;

    public ReportOperation ToReport()
    {
        var r = new ReportOperation
        {
            OperationId = OperationId,
            StartedAt = Report.Timestamp(StartedAt),
            FinishedAt = FinishedAt is { } finished ? Report.Timestamp(finished) : null,
            Status = Status ?? "failed",
        };
        // Restore-intended items still count as cleaned, since the restore has not been confirmed
        // yet; restored items are back in place and no longer count.
        r.ItemCount = Items.Values.Count(i => i.State is ItemState.Moved or ItemState.RestoreIntended);
        r.Bytes = Items.Values.Where(i => i.State is ItemState.Moved or ItemState.RestoreIntended)
            .Sum(i => i.Intent.Size ?? 0);
        // Only Skipped is counted here; RestoreSkipped and Purged appear in neither the item count
        // nor the skipped count.
        r.Skipped = Items.Values.Count(i => i.State == ItemState.Skipped);
        return r;
    }
}

public static class JournalState
{
    /// <summary>
    /// Folds journal records into per-operation state. Unknown record types and
    /// orphan records are ignored rather than fatal — the journal may have been
    /// written by a different version.
    /// </summary>
    public static Dictionary<string, OperationState> Build(IEnumerable<JournalRecord> records)
    {
        var ops = new Dictionary<string, OperationState>(StringComparer.Ordinal);
        foreach (var r in records)
        {
            // Whichever record comes first for an operation creates its state, so an operation
            // whose op-begin was lost still gets a start time.
            if (!ops.TryGetValue(r.OperationId, out var op))
            {
                op = new OperationState { OperationId = r.OperationId, StartedAt = Parse(r.Timestamp) };
                ops[r.OperationId] = op;
            }

            // Looks up the item before the switch; a state record whose intent was never read, or
            // whose seq is missing, finds nothing and is dropped.
            var item = r.Seq is int seq && op.Items.TryGetValue(seq, out var fromSeq) ? fromSeq : null;

            switch (r.Type)
            {
                case "op-begin":
                    op.StartedAt = Parse(r.Timestamp);
                    break;
                case "intent":
                    // A repeated intent with the same seq replaces the earlier item and resets it
                    // to its default state.
                    if (r.Seq is int s) op.Items[s] = new ItemStateInfo { Intent = r };
                    break;
                case "moved":
                    // Records are applied in file order, so the last state record for a seq wins;
                    // for example, moved then restored leaves Restored.
                    if (item is not null) { item.State = ItemState.Moved; item.Copied = r.Copied ?? false; }
                    break;
                case "skipped":
                    if (item is not null) { item.State = ItemState.Skipped; item.Reason = r.Reason; }
                    break;
                case "restore-intent":
                    if (item is not null) { item.State = ItemState.RestoreIntended; item.RestoredTo = r.RestoredTo; }
                    break;
                case "restored":
                    if (item is not null) { item.State = ItemState.Restored; item.RestoredTo = r.RestoredTo; }
                    break;
                case "restore-skipped":
                    if (item is not null) { item.State = ItemState.RestoreSkipped; item.Reason = r.Reason; }
                    break;
                case "purged":
                    if (item is not null) item.State = ItemState.Purged;
                    break;
                case "op-end":
                    // Without op-end, FinishedAt stays null, so the operation is open and ToReport
                    // shows it as "failed".
                    op.FinishedAt = Parse(r.Timestamp);
                    op.Status = r.Status;
                    break;
                case "op-status":
                    // A later status (an undo's "rolled-back") leaves FinishedAt, the purge clock, alone.
                    op.Status = r.Status;
                    break;
            }
        }
        return ops;
    }

    /// <summary>
    /// A timestamp that does not parse becomes DateTimeOffset.MinValue instead of throwing, so one
    /// bad record cannot stop the rebuild.
    /// </summary>
    private static DateTimeOffset Parse(string ts) =>
        DateTimeOffset.TryParse(ts, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var v)
            ? v : DateTimeOffset.MinValue;
}

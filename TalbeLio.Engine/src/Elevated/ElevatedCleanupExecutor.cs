/*
 * Re-checks each requested path on the elevated side before quarantining it. A path that is
 * missing, a link, a directory, a cloud placeholder, changed in size or modification time, or no
 * longer matched to the request's rule gets a skip result. Surviving paths become Findings built
 * from the request's rule and go to QuarantineManager in a single batch. The response lists skip
 * results first, then the per-item outcomes of that batch, while ListOperations and
 * RollbackOperation expose the manager's history and undo in the same response shape.
 */
using TalbeLio.Core.Elevation;
using TalbeLio.Core.Model;
using TalbeLio.Core.Rules;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.IO;

namespace TalbeLio.Engine.Elevated;

/// <summary>The elevated side: revalidate each item (still exists, same size and mtime, not a
/// link/cloud placeholder — "cannot delete anything new") then hand the lot to
/// <see cref="QuarantineManager"/>. Everything else questionable comes back as a SkippedX code for the
/// same-user app to explain in the current language.</summary>
public sealed class ElevatedCleanupExecutor
{
    private readonly IFileSystem _fs;
    private readonly RuleMatcher _matcher;
    private readonly QuarantineManager _quarantine;
    private readonly TimeProvider _time;

    public ElevatedCleanupExecutor(IFileSystem fs, RuleMatcher matcher, QuarantineManager quarantine, TimeProvider? time = null)
    {
        _fs = fs; _matcher = matcher; _quarantine = quarantine; _time = time ?? TimeProvider.System;
    }

    public HelperResponse Quarantine(ValidatedCleanup request, CancellationToken ct)
    {
        var results = new List<HelperItemResult>();
        var staged = new List<QuarantineRequest>();
        var now = _time.GetUtcNow();

        foreach (var item in request.Items)
        {
            // Checks run in a fixed order and the first failing one decides the code; a link is
            // tested before directory, so a link to a folder reports SkippedLink.
            var entry = _fs.GetEntry(item.Path);
            if (entry is null)
            {
                results.Add(new HelperItemResult(item.Path, "SkippedMissing", null));
                continue;
            }
            if (entry.IsLink)
            {
                results.Add(new HelperItemResult(item.Path, "SkippedLink", "file"));
                continue;
            }
            if (entry.IsDirectory)
            {
                results.Add(new HelperItemResult(item.Path, "SkippedChanged", "type"));
                continue;
            }
            if (entry.IsCloudPlaceholder)
            {
                results.Add(new HelperItemResult(item.Path, "SkippedCloud", null));
                continue;
            }
            // "Still matches the elevated snapshot": size and mtime — the facts already on the wire in
            // the snapshot — are what the preview compared and what must still hold here.
            if (entry.Length != item.Size || entry.LastWriteUtc.UtcTicks != item.MtimeTicks)
            {
                results.Add(new HelperItemResult(item.Path, "SkippedChanged", "preview"));
                continue;
            }
            // Age comes from the injected TimeProvider; a file last written 30 hours before now
            // gives 30.0, and a future modification time gives a negative age.
            var ageHours = (now - entry.LastWriteUtc).TotalHours;
            var match = _matcher.Match(item.Path, ageHours, entry.Length);
            // The matcher must land on the very rule the request names; no match, or a match to
            // any other rule id, skips the item.
            if (match is null || !string.Equals(match.Rule.Id, request.Rule.Id, StringComparison.Ordinal))
            {
                results.Add(new HelperItemResult(item.Path, "SkippedGuard", "rule-mismatch"));
                continue;
            }
            // Identity, link count and allocated size are read fresh from disk here rather than
            // taken from the request.
            var identity = _fs.GetIdentity(item.Path, out var linkCount);
            var snap = new FileSnapshot(item.Path, entry.Length, entry.LastWriteUtc, identity, linkCount, _fs.GetAllocatedSize(item.Path));
            var r = request.Rule;
            var finding = new Finding(r.Id, r.Category, r.Risk, r.Action, r.Recoverable, r.I18nKey, r.Evidence, r.RegenerationCost, r.Requires, snap)
            {
                ProcessNames = r.ProcessNames,
                UserMedia = match.UserMedia,
            };
            // UserMediaItemConfirmed is always false on this path, so user-media consent is never
            // granted here.
            staged.Add(new QuarantineRequest(match.Target.Root.Value, finding, UserConfirmed: true, UserMediaItemConfirmed: false));
        }

        // Called once with every staged item, also when every item was skipped and the list is
        // empty.
        var op = _quarantine.Quarantine(staged, ct);
        var all = results
            .Concat(op.Items.Select(i => new HelperItemResult(i.Path, i.Outcome.ToString(), i.Detail)))
            .ToList();
        // Operation id and status come from the quarantine operation, so a request whose items
        // were all skipped still reports what the manager returned.
        return HelperResponse.Success(request.Seq) with { OperationId = op.OperationId, Status = op.Status, Items = all };
    }

    public HelperResponse ListOperations(ValidatedListOperations request)
    {
        // At most 100 operations in the manager's listing order; the moved count counts only items
        // in the Moved state, and RuleIds keeps up to four distinct non-null ids, or null when
        // there are none.
        var ops = _quarantine.ListOperations().Take(100).Select(o =>
        {
            var r = o.ToReport();
            return new HelperOperationSummary(r.OperationId, r.StartedAt, r.Status, r.ItemCount, o.Items.Values.Count(i => i.State == ItemState.Moved), r.Bytes)
            {
                FinishedAt = r.FinishedAt,
                RuleIds = o.Items.Values.Select(i => i.Intent.RuleId).OfType<string>().Distinct(StringComparer.Ordinal).Take(4).ToList() is { Count: > 0 } ids ? ids : null,
            };
        }).ToList();
        // The list goes through HelperCodec.FitOperations before it is returned.
        return HelperCodec.FitOperations(HelperResponse.Success(request.Seq) with { Status = "listed", Operations = ops });
    }

    public HelperResponse RollbackOperation(ValidatedRollback request)
    {
        // An id the manager does not list is refused with "unknown-operation" before Rollback is
        // ever called.
        var known = _quarantine.ListOperations().Any(o => string.Equals(o.OperationId, request.OperationId, StringComparison.Ordinal));
        if (!known)
            return HelperResponse.Fail(request.Seq, "unknown-operation", null);

        // An incomplete rollback reports "partial"; each item's detail falls back to the path it
        // was restored to when no detail is given.
        var outcome = _quarantine.Rollback(request.OperationId);
        return HelperResponse.Success(request.Seq) with
        {
            OperationId = outcome.OperationId,
            Status = outcome.Complete ? "restored" : "partial",
            Items = outcome.Items.Select(i => new HelperItemResult(i.OriginalPath, i.Outcome.ToString(), i.Detail ?? i.RestoredTo)).ToList(),
        };
    }
}

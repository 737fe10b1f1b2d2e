using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalbeLio.Core.Model;
using TalbeLio.Core.Paths;
using TalbeLio.Core.Rules;
using TalbeLio.Engine.IO;

namespace TalbeLio.Engine.Cleanup;

/// <summary>
/// The single quarantine service: moves findings into a journalled quarantine, and lists,
/// rolls back, recovers and purges the operations recorded there.
/// </summary>
public sealed partial class QuarantineManager : IDisposable
{
  private readonly IFileSystem _fs;
  private readonly QuarantineOptions _options;
  private readonly Lock _gate = new();
  private readonly Journal _journal;
  private readonly string _qRoot;

  /// <summary>The reason a recovery uses for a journalled path that is not under <c>quarantine\{operationId}</c>.</summary>
  public const string JournalPathOutsideQuarantine = "journal-path-outside-quarantine";

  /// <summary>Ordinal on POSIX; case-insensitive on Windows.</summary>
  private static StringComparison PathComparison =>
      OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

  public QuarantineManager(IFileSystem fs, QuarantineOptions options)
  {
    _fs = fs; _options = options;
    // normalise once: the containment check is separator-sensitive
    _qRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.QuarantineRoot));
    _fs.CreateDirectory(_qRoot);
    _journal = new Journal(Path.Combine(_qRoot, "journal.jsonl"));
  }

  public string JournalPath => _journal.Path;

  private string Now() => Report.Timestamp(_options.Time.GetUtcNow());

  public Task<OperationResult> QuarantineAsync(IReadOnlyList<QuarantineRequest> requests, CancellationToken ct = default)
      => Task.Run(() => Quarantine(requests, ct));

  /// <summary>
  /// Quarantine a batch. Each payload is stored as <c>qroot\{opid}\{seq:D6}.q</c>; every
  /// move is preceded by an intent record in the journal.
  /// </summary>
  public OperationResult Quarantine(IReadOnlyList<QuarantineRequest> requests, CancellationToken ct = default)
  {
    lock (_gate)
    {
      // The clock is read once here so the operation id and StartedAt agree; the id is a UTC
      // second stamp plus 8 hex chars of randomness, e.g. 20240101T120000Z-a1b2c3d4, so two
      // batches in the same second still get distinct directories.
      var started = _options.Time.GetUtcNow();
      var opId = started.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)
               + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
      var opDir = Path.Combine(_qRoot, opId);
      _fs.CreateDirectory(opDir);
      // op-begin is written before any intent, so an operation without op-end is seen as open by
      // recovery and never purged.
      _journal.Append(new JournalRecord { Type = "op-begin", OperationId = opId, Timestamp = Now() });

      // free space sampled before and after the operation, on the first request's root, never per file
      var driveSample = requests.Count > 0 ? requests[0].Root : _qRoot;
      // Null when measuring is off; MeasuredFreedBytes is then null too rather than zero.
      var freeBefore = _options.MeasureFreeSpace ? _fs.GetFreeSpace(driveSample) : null;

      var items = new List<ItemResult>();
      // Shared across the batch so the process probe runs once per distinct process-name list, not
      // once per file.
      var runningCache = new Dictionary<string, bool>(StringComparer.Ordinal);
      long bytesMoved = 0; int seq = 0;
      var cancelled = false;
      foreach (var req in requests)
      {
        // Cancellation is checked only between items; an item already started always gets its
        // moved or skipped record.
        if (ct.IsCancellationRequested) { cancelled = true; break; }
        // seq starts at 1 and increments only for items actually attempted, so payload names are
        // 000001.q, 000002.q, with no gaps.
        seq++;
        var f = req.Finding;
        var dst = Path.Combine(opDir, seq.ToString("D6", CultureInfo.InvariantCulture) + ".q");

        // intent before the move — recovery depends on it
        _journal.Append(new JournalRecord
        {
          Type = "intent", OperationId = opId, Timestamp = Now(), Seq = seq,
          Source = f.File.Path, Destination = dst, Root = req.Root,
          RuleId = f.RuleId, Risk = f.Risk.ToWire(), Size = f.File.SizeBytes,
          MtimeTicks = f.File.LastWriteUtc.UtcTicks, FileId = f.File.Identity?.ToString(),
        });
        // A fault here leaves an intent with neither file moved; recovery then records it as
        // skipped since the destination is absent.
        _options.FaultInjector?.Invoke("after-intent", seq);

        var (outcome, reason, wasCopied) = Process(req, dst, runningCache);
        if (outcome is ItemOutcome.Quarantined)
        {
          // A fault here leaves the payload moved but unrecorded; recovery sees destination
          // present and source gone and writes the missing moved record.
          _options.FaultInjector?.Invoke("after-move", seq);
          _journal.Append(new JournalRecord { Type = "moved", OperationId = opId, Timestamp = Now(), Seq = seq,
            Copied = wasCopied ? true : null });
          // Counts the size recorded at scan time, which the guards above have already matched
          // against the live file.
          bytesMoved += f.File.SizeBytes;
        }
        else
        {
          _journal.Append(new JournalRecord { Type = "skipped", OperationId = opId, Timestamp = Now(), Seq = seq,
            Reason = outcome + (reason is null ? "" : ":" + reason) });
        }
        items.Add(new ItemResult(seq, f.File.Path, outcome, reason));
      }

      // Status rules: no successes among attempted items is failed, all succeeded without
      // cancellation is completed, anything else partial; an empty batch is completed, or partial
      // if cancelled before the first item.
      var succeeded = items.Count(i => i.Outcome == ItemOutcome.Quarantined);
      var status = succeeded == 0 && items.Count > 0 ? "failed"
                 : succeeded == items.Count && !cancelled ? "completed" : "partial";
      if (items.Count == 0) status = cancelled ? "partial" : "completed";

      _journal.Append(new JournalRecord { Type = "op-end", OperationId = opId, Timestamp = Now(), Status = status });

      // Sampled on the same path as freeBefore, so the difference is for one volume; e.g. 10 GB
      // before and 12 GB after gives MeasuredFreedBytes of 2 GB.
      var freeAfter = _options.MeasureFreeSpace ? _fs.GetFreeSpace(driveSample) : null;
      return new OperationResult(opId, status, items, bytesMoved)
      {
        MeasuredFreedBytes = freeBefore is { } b && freeAfter is { } a ? a - b : null,
        FreeBytesBefore = freeBefore,
        FreeBytesAfter = freeAfter,
        StartedAt = started,
        FinishedAt = _options.Time.GetUtcNow(),
      };
    }
  }

  /// <summary>Every guard, in order. Refusals surface as reason codes, never exceptions.</summary>
  private (ItemOutcome outcome, string? reason, bool copied) Process(
      QuarantineRequest req, string dst, Dictionary<string, bool> runningCache)
  {
    var f = req.Finding;
    var src = f.File.Path;

    // the UI must not be able to loosen the manager's own checks
    if (!f.Risk.IsActionable() || !RuleActions.IsFileDestructive(f.Action))
      return (ItemOutcome.SkippedNotActionable, f.Action, false);
    // only Safe runs unattended; any other request must carry its own confirmation — the engine refuses otherwise
    if (f.Risk != Risk.Safe && !req.UserConfirmed)
      return (ItemOutcome.SkippedNotActionable, "needs-user-confirmation", false);
    // UserMedia is confirmed per item; batching it into one confirmation is refused here
    if (f.UserMedia && (!req.UserConfirmed || !req.UserMediaItemConfirmed))
      return (ItemOutcome.SkippedNotActionable, "user-media-needs-item-confirmation", false);
    // Redundant with the confirmation check above for non-Safe items, but this one also applies
    // to Safe findings and reports a requirement instead.
    if (f.Requires.Contains("explicit-confirm") && !req.UserConfirmed)
      return (ItemOutcome.SkippedRequirement, "explicit-confirm", false);
    if (f.Requires.Contains("admin") && !_options.IsElevated)
      return (ItemOutcome.SkippedRequirement, "admin", false);

    // path containment, both inputs, before anything is read or opened
    var check = _options.Guard.Check(req.Root, src);
    // Every later step uses check.Normalized, so nothing past here touches a path the guard did
    // not approve.
    if (!check.Allowed) return (ItemOutcome.SkippedGuard, check.Reason, false);

    // no directory between the root and the file may be a link
    if (!AncestorsAreReal(req.Root, check.Normalized!, out var link))
      return (ItemOutcome.SkippedLink, link, false);

    // metadata pass: cheap comparison, no content read
    var entry = _fs.GetEntry(src);
    // Each metadata check compares against the scan-time finding; any mismatch means the file is
    // not the one the rule judged.
    if (entry is null) return (ItemOutcome.SkippedMissing, null, false);
    if (entry.IsLink) return (ItemOutcome.SkippedLink, "file", false);
    if (entry.IsDirectory || (entry.Attributes & FileAttributes.Device) != 0)
      return (ItemOutcome.SkippedChanged, "type", false);
    if (entry.IsCloudPlaceholder) return (ItemOutcome.SkippedCloud, null, false);
    if (entry.Length != f.File.SizeBytes) return (ItemOutcome.SkippedChanged, "size", false);
    if (entry.LastWriteUtc.UtcTicks != f.File.LastWriteUtc.UtcTicks) return (ItemOutcome.SkippedChanged, "mtime", false);
    // The identity is only compared when both the finding and the live file have one; a missing
    // side passes this check.
    var id = _fs.GetIdentity(src, out _);
    if (f.File.Identity is { } expect && id is { } now && expect != now)
      return (ItemOutcome.SkippedChanged, "identity", false);

    if ((f.Requires.Contains("process-not-running") || f.Requires.Contains("browser-closed"))
        && f.ProcessNames.Count > 0)
    {
      // Joined in list order, so the same names in another order probe again rather than sharing a
      // cache entry.
      var key = string.Join('|', f.ProcessNames);
      if (!runningCache.TryGetValue(key, out var running))
        runningCache[key] = running = _options.ProcessProbe.AnyRunning(f.ProcessNames);
      if (running) return (ItemOutcome.SkippedRequirement, "process-running", false);
    }

    // A null probe is skipped; the move below can still report Locked.
    if (_options.LockProbe?.IsLocked(src, out var probeReason) == true)
      return (ItemOutcome.SkippedLocked, probeReason, false);

    // The scan-time identity is preferred so the move refuses a file swapped in since the scan;
    // the live id is used only when the scan had none.
    var outcomeMove = _fs.MoveFileNoReplace(src, dst, f.File.Identity ?? id);
    switch (outcomeMove)
    {
      case MoveOutcome.CrossVolume:
        // A rename cannot cross volumes, so the payload is streamed from an open handle instead.
        return CopyThenDelete(f, req.Root, check.Normalized!, src, dst, f.File.Identity ?? id);
      case MoveOutcome.Locked:
        return (ItemOutcome.SkippedLocked, null, false);
      case MoveOutcome.AccessDenied:
        return (ItemOutcome.SkippedAccessDenied, null, false);
      case MoveOutcome.NotFound:
        return (ItemOutcome.SkippedMissing, null, false);
      case MoveOutcome.SourceChanged:
        return (ItemOutcome.SkippedChanged, "identity", false);
      case MoveOutcome.Moved:
        break;
      default:
        return (ItemOutcome.Failed, outcomeMove.ToString(), false);
    }
    // verify the moved payload
    var movedEntry = _fs.GetEntry(dst);
    // Only the length is checked after a same-volume move; content is hashed only on the copy
    // path.
    if (movedEntry is null || movedEntry.Length != f.File.SizeBytes)
      return (ItemOutcome.Failed, "verify", false);
    return (ItemOutcome.Quarantined, null, false);
  }

  private (ItemOutcome, string?, bool) CopyThenDelete(Finding f, string root, NormalizedPath normalized, string path, string dst, FileIdentity? id)
  {
    // The lease keeps the source open from here to deletion, so the file copied and the file
    // deleted are the same one.
    var leaseOrNull = _fs.OpenSourceLease(path, out var openOutcome);
    if (leaseOrNull is null)
      return openOutcome switch
      {
        MoveOutcome.Locked => (ItemOutcome.SkippedLocked, "cross-volume", false),
        MoveOutcome.AccessDenied => (ItemOutcome.SkippedAccessDenied, null, false),
        MoveOutcome.NotFound => (ItemOutcome.SkippedMissing, null, false),
        // identity, type or size changed between the metadata pass and the open
        MoveOutcome.SourceChanged => (ItemOutcome.SkippedChanged, "type", false),
        _ => (ItemOutcome.Failed, openOutcome.ToString(), false),
      };
    using var lease = leaseOrNull;
    var wrote = false;
    try
    {
      var pre = lease.Snapshot();
      if (Changed(pre, f, id) is { } changed) return (ItemOutcome.SkippedChanged, changed, false);
      // never overwrite a destination that appeared under us
      if (_fs.GetEntry(dst) is not null) return (ItemOutcome.Failed, "destination-exists", false);

      // Set before the copy starts so both catch blocks know a partial destination may exist.
      wrote = true;
      // the open handle streams the file; nothing is re-resolved by path while it is open
      var expectedHash = lease.CopyTo(dst);
      // The hash of what was streamed must equal a fresh read of the destination; any difference
      // removes the copy and leaves the source untouched.
      if (expectedHash != HashOf(dst))
      {
        TryDelete(dst);
        return (ItemOutcome.Failed, "copy-verify", false);
      }
      _options.FaultInjector?.Invoke("cross-volume-before-delete", 0);

      // re-check after the copy and just before touching the source
      var post = lease.Snapshot();
      // Besides the scan-time values, the identity must not have changed while the copy ran.
      var preChange = Changed(post, f, id) ?? (post.Identity != pre.Identity ? "identity" : null);
      if (preChange is null && !AncestorsAreReal(root, normalized, out var link))
        preChange = "link:" + link;
      if (preChange is null)
      {
        // The path is resolved again here because the lease only proves the open handle; the name
        // may now point elsewhere.
        var live = _fs.GetEntry(path);
        if (live is null) preChange = "missing";
        else if (live.IsLink || live.IsDirectory) preChange = "type";
        else if (live.Length != f.File.SizeBytes) preChange = "size";
        else if (live.LastWriteUtc.UtcTicks != f.File.LastWriteUtc.UtcTicks) preChange = "mtime";
        else if (_fs.GetIdentity(path, out _) is { } now && pre.Identity is { } was && now != was) preChange = "identity";
      }
      if (preChange is not null)
      {
        // the source is left as it is — remove the abandoned copy
        TryDelete(dst);
        // A link found in the ancestors reports as SkippedLink; every other change as
        // SkippedChanged.
        return (preChange.StartsWith("link:", StringComparison.Ordinal) ? ItemOutcome.SkippedLink : ItemOutcome.SkippedChanged, preChange, false);
      }
      // Deleted through the lease, not by path, so a file renamed into place during the copy is
      // not the one removed.
      lease.DeleteSource();
      // copied=true is journalled so the moved record tells a cross-volume copy from a rename.
      return (ItemOutcome.Quarantined, null, true);
    }
    catch (IOException e) when (e.HResult is unchecked((int)0x80070070) /*ERROR_DISK_FULL*/ or 28 /*ENOSPC*/)
    {
      // disk full: drop the partial copy
      if (wrote) TryDelete(dst);
      return (ItemOutcome.SkippedDiskFull, null, false);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      // a partial copy is only removed while its source still exists
      if (wrote && _fs.GetEntry(path) is not null) TryDelete(dst);
      return (ItemOutcome.Failed, e.GetType().Name, false);
    }
  }

  private static string? Changed(SourceSnapshot s, Finding f, FileIdentity? expected)
  {
    if (!s.IsRegularFile) return "type";
    if (s.Length != f.File.SizeBytes) return "size";
    if (s.LastWriteUtc.UtcTicks != f.File.LastWriteUtc.UtcTicks) return "mtime";
    if (expected is { } e && s.Identity is { } live && e != live) return "identity";
    return null;
  }

  private string HashOf(string path)
  {
    using var s = _fs.OpenRead(path);
    return Convert.ToHexStringLower(SHA256.HashData(s));
  }

  private void TryDelete(string path)
  {
    // Failures are swallowed; a leftover destination is handled by recovery, which checks which of
    // source and destination exist.
    try { _fs.DeleteFile(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* recovery re-checks */ }
  }

  /// <summary>
  /// Walks the full relative chain from the guard's root to the item's parent with
  /// <see cref="IFileSystem.GetEntry"/>, so a link hidden under the root is refused
  /// before any destructive operation.
  /// </summary>
  private bool AncestorsAreReal(string root, NormalizedPath file, out string? linkAt)
  {
    linkAt = null;
    var rootPath = PathNormalizer.Normalize(root, _options.Guard.Platform);
    var entry = _fs.GetEntry(root);
    if (entry is null || !entry.IsDirectory || entry.IsLink) { linkAt = "root"; return false; }

    // Built from the caller's root string with the file-system separator, so each checked entry is
    // the real on-disk path, not the normalised form.
    var current = root.TrimEnd('/', '\\');
    var parts = file.RelativeTo(rootPath);
    // Stops before the last part, which is the file itself and is checked by the caller.
    for (var i = 0; i < parts.Length - 1; i++)
    {
      current = current + _fs.DirectorySeparator + parts[i];
      var ancestor = _fs.GetEntry(current);
      if (ancestor is null) { linkAt = "missing"; return false; }
      if (ancestor.IsLink || !ancestor.IsDirectory) { linkAt = parts[i]; return false; }
    }
    return true;
  }

  /// <summary>
  /// True only for a canonical file directly under <c>quarantine\{operationId}</c>.
  /// </summary>
  internal bool IsQuarantinePath(string path, string operationId)
  {
    if (!IsCanonical(path, out var full)) return false;

    // the path must be on the same volume as the quarantine root
    if (!string.Equals(Path.GetPathRoot(full), Path.GetPathRoot(_qRoot), PathComparison)) return false;
    // The trailing separator stops a sibling such as quarantine-old from matching the quarantine
    // root as a prefix.
    var prefix = _qRoot + Path.DirectorySeparatorChar;
    if (!full.StartsWith(prefix, PathComparison)) return false;
    var rest = full[prefix.Length..].Split(Path.DirectorySeparatorChar);
    // Exactly two parts: the operation directory, matched case-sensitively, and a non-empty file
    // name.
    if (rest.Length != 2 || rest[1].Length == 0 || !string.Equals(rest[0], operationId, StringComparison.Ordinal)) return false;

    // a ':' in the file name is refused
    if (rest[1].Contains(':')) return false;

    // neither the quarantine root nor the operation directory may itself be a link
    var rootEntry = _fs.GetEntry(_qRoot);
    if (rootEntry is null || rootEntry.IsLink || !rootEntry.IsDirectory) return false;
    var opEntry = _fs.GetEntry(Path.Combine(_qRoot, rest[0]));
    // A missing operation directory is accepted so recovery and purge can still record items whose
    // directory is gone.
    if (opEntry is not null && (opEntry.IsLink || !opEntry.IsDirectory)) return false;

    // the destination must not already be a link or a directory (a pre-placed reparse
    // point would redirect a later restore or purge outside the quarantine)
    var entry = _fs.GetEntry(full);
    if (entry is not null && (entry.IsLink || entry.IsDirectory)) return false;

    return true;
  }

  /// <summary>
  /// A source may be anywhere under the recorded root, except the quarantine directory
  /// itself — restoring a payload over its own store is not a restore.
  /// </summary>
  internal bool IsRestoreTarget(string source, string root)
  {
    if (!IsCanonical(source, out var full)) return false;
    if (string.IsNullOrEmpty(root) || !Path.IsPathFullyQualified(root) || HasDotSegment(root)) return false;

    // Only the quarantine store is excluded; containment under the root is not checked here.
    return !string.Equals(full, _qRoot, PathComparison)
        && !full.StartsWith(_qRoot + Path.DirectorySeparatorChar, PathComparison);
  }

  /// <summary>Canonical means fully qualified, without dot segments, and GetFullPath returns its input unchanged.</summary>
  private static bool IsCanonical(string path, out string full)
  {
    full = string.Empty;
    if (string.IsNullOrEmpty(path) || path.Contains('\0')
        || !Path.IsPathFullyQualified(path) || HasDotSegment(path))
      return false;
    try { full = Path.GetFullPath(path); }
    catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    // Any rewrite by GetFullPath, e.g. collapsed separators or trailing dots, means the input was
    // not canonical and is refused.
    return string.Equals(full, path, PathComparison);
  }

  private static bool HasDotSegment(string path)
      => path.Split('/', '\\').Any(p => p == "." || p == "..");

  /// <summary>Operations folded from the journal, newest first.</summary>
  public IReadOnlyList<OperationState> ListOperations() => JournalState.Build(_journal.ReadAll()).Values
      .OrderByDescending(o => o.StartedAt).ToList();

  public RollbackResult Rollback(string operationId)
  {
    lock (_gate)
    {
      var ops = JournalState.Build(_journal.ReadAll());
      if (!ops.TryGetValue(operationId, out var op)) throw new KeyNotFoundException(operationId);
      // The journal is re-read under the lock so a rollback never acts on state older than a
      // concurrent quarantine.
      return RollbackCore(op, recovered: false);
    }
  }

  /// <summary>
  /// Puts every quarantined item of <paramref name="op"/> back at its original path, or under a
  /// restored name when that path is taken again; each move is preceded by a restore-intent record.
  /// A complete rollback marks the operation rolled-back; a recovered open operation is closed.
  /// </summary>
  private RollbackResult RollbackCore(OperationState op, bool recovered)
  {
    var results = new List<RestoreItemResult>();
    bool? recoveredMark = recovered ? true : null;
    foreach (var (seq, info) in op.Items)
    {
      var src = info.Intent.Source ?? string.Empty;
      if (info.State == ItemState.Restored)
      {
        results.Add(new RestoreItemResult(seq, src, info.RestoredTo, RestoreOutcome.AlreadyRestored));
        continue;
      }
      if (info.State is not (ItemState.Moved or ItemState.RestoreIntended)) continue;

      var (outcome, to, reason) = RestoreItem(op.OperationId, seq, info, recoveredMark);
      var type = IsBack(outcome) ? JournalTypes.Restored : JournalTypes.RestoreSkipped;
      _journal.Append(new JournalRecord { Type = type, OperationId = op.OperationId, Timestamp = Now(), Seq = seq,
        RestoredTo = to, Reason = reason, Recovered = recoveredMark });
      info.State = type == JournalTypes.Restored ? ItemState.Restored : ItemState.RestoreSkipped;
      results.Add(new RestoreItemResult(seq, src, to, outcome, reason));
    }

    // Rolled back once nothing is left in quarantine, a renamed restore included. An open
    // (recovered) operation is closed here; a closed one only changes its status, so the purge
    // clock keeps running from its original end.
    var allBack = results.All(r => IsBack(r.Outcome));
    if (op.IsOpen)
      _journal.Append(new JournalRecord { Type = JournalTypes.OpEnd, OperationId = op.OperationId, Timestamp = Now(),
        Status = allBack ? OperationStatus.RolledBack : OperationStatus.Partial });
    else if (allBack && results.Count > 0 && op.Status != OperationStatus.RolledBack)
      _journal.Append(new JournalRecord { Type = JournalTypes.OpStatus, OperationId = op.OperationId, Timestamp = Now(),
        Status = OperationStatus.RolledBack });
    return new RollbackResult(op.OperationId, results);
  }

  private static bool IsBack(RestoreOutcome outcome)
      => outcome is RestoreOutcome.Restored or RestoreOutcome.RestoredRenamed or RestoreOutcome.AlreadyRestored;

  private (RestoreOutcome outcome, string? to, string? reason) RestoreItem(string opId, int seq, ItemStateInfo info, bool? recovered)
  {
    var src = info.Intent.Source;
    var dst = info.Intent.Destination;
    var root = info.Intent.Root;
    if (src is null || dst is null || root is null || !IsQuarantinePath(dst, opId))
      return (RestoreOutcome.SkippedGuard, null, JournalPathOutsideQuarantine);
    if (!IsRestoreTarget(src, root)) return (RestoreOutcome.SkippedGuard, null, "restore-target");

    var payload = _fs.GetEntry(dst);
    if (payload is null)
    {
      // an interrupted restore that did move the payload: only the record was missing
      if (info.State == ItemState.RestoreIntended && info.RestoredTo is { } done && _fs.GetEntry(done) is not null)
        return (RestoreOutcome.AlreadyRestored, done, null);
      return (RestoreOutcome.SkippedMissing, null, null);
    }
    if (payload.IsLink || payload.IsDirectory) return (RestoreOutcome.SkippedChanged, null, "type");
    if (info.Intent.Size is { } size && payload.Length != size) return (RestoreOutcome.SkippedChanged, null, "size");

    var check = _options.Guard.Check(root, src);
    if (!check.Allowed) return (RestoreOutcome.SkippedGuard, null, check.Reason);
    if (!EnsureParent(root, check.Normalized!, out var why)) return (RestoreOutcome.SkippedGuard, null, "link:" + why);

    // the original path, else "name (restored).ext", "name (restored 2).ext", … in the same folder
    var target = src;
    for (var n = 1; _fs.GetEntry(target) is not null; n++)
      target = Path.Combine(Path.GetDirectoryName(src)!, RestoredName(Path.GetFileName(src), n));

    _journal.Append(new JournalRecord { Type = JournalTypes.RestoreIntent, OperationId = opId, Timestamp = Now(), Seq = seq,
      RestoredTo = target, Recovered = recovered });
    info.State = ItemState.RestoreIntended;

    var moved = _fs.MoveFileNoReplace(dst, target, null);
    if (moved == MoveOutcome.CrossVolume) moved = CopyBack(dst, target);
    return moved switch
    {
      MoveOutcome.Moved => (target == src ? RestoreOutcome.Restored : RestoreOutcome.RestoredRenamed, target, null),
      MoveOutcome.NotFound => (RestoreOutcome.SkippedMissing, null, null),
      MoveOutcome.SourceChanged => (RestoreOutcome.SkippedChanged, null, "type"),
      _ => (RestoreOutcome.Failed, null, moved.ToString()),
    };
  }

  /// <summary>A payload on another volume is streamed back through a held handle, verified, then removed.</summary>
  private MoveOutcome CopyBack(string payload, string target)
  {
    using var lease = _fs.OpenSourceLease(payload, out var failure);
    if (lease is null) return failure;
    try
    {
      if (lease.CopyTo(target) != HashOf(target))
      {
        TryDelete(target);
        return MoveOutcome.Failed;
      }
      lease.DeleteSource();
      return MoveOutcome.Moved;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      // A copy cut short is removed; the payload stays in quarantine.
      TryDelete(target);
      return MoveOutcome.Failed;
    }
  }

  /// <summary>The name of the n-th restored copy: <c>name (restored).ext</c>, <c>name (restored n).ext</c>.</summary>
  internal static string RestoredName(string fileName, int n)
  {
    var ext = Path.GetExtension(fileName);
    // Only the last extension is split off: a.tar.gz with n=2 becomes a.tar (restored 2).gz.
    var stem = ext.Length > 0 ? fileName[..^ext.Length] : fileName;
    return n == 1 ? $"{stem} (restored){ext}" : $"{stem} (restored {n}){ext}";
  }

  /// <summary>
  /// Create the destination's ancestors if missing; stop at a link or a non-directory that
  /// is not the declared root. Returns false rather than creating a directory beneath a
  /// re-parse point, which an unchecked <c>Directory.CreateDirectory</c> would follow.
  /// </summary>
  private bool EnsureParent(string root, NormalizedPath file, out string? why)
  {
    why = null;
    var rootPath = PathNormalizer.Normalize(root, _options.Guard.Platform);
    var entry = _fs.GetEntry(root);
    if (entry is null || !entry.IsDirectory || entry.IsLink) { why = "root"; return false; }
    var current = root.TrimEnd('/', '\\');
    var parts = file.RelativeTo(rootPath);
    for (var i = 0; i < parts.Length - 1; i++)
    {
      current = current + _fs.DirectorySeparator + parts[i];
      var e = _fs.GetEntry(current);
      // Only missing levels are created, one at a time, so each new directory sits under a parent
      // just checked not to be a link.
      if (e is null) _fs.CreateDirectory(current);
      else if (e.IsLink || !e.IsDirectory) { why = parts[i]; return false; }
    }
    return true;
  }

  /// <summary>
  /// Startup recovery: resume operations whose end is still absent, or that hold an
  /// unfinished restore, oldest first.
  /// </summary>
  public RecoveryResult Recover()
  {
    lock (_gate)
    {
      var opened = new List<string>();
      var results = new List<RollbackResult>();
      foreach (var op in JournalState.Build(_journal.ReadAll()).Values.OrderBy(o => o.StartedAt))
      {
        var restoreIntended = op.Items.Values.Any(i => i.State == ItemState.RestoreIntended);
        // A closed operation is revisited only when a restore was left unfinished.
        if (!op.IsOpen && !restoreIntended) continue;

        foreach (var (seq, info) in op.Items)
        {
          if (info.State != ItemState.Intended) continue;     // terminal items stay terminal
          // Journal destinations are checked before use, so a path recorded outside the quarantine
          // is never opened or deleted.
          if (!IsQuarantinePath(info.Intent.Destination, op.OperationId))
          {
            _journal.Append(new JournalRecord { Type = "skipped", OperationId = op.OperationId,
              Timestamp = Now(), Seq = seq, Reason = JournalPathOutsideQuarantine, Recovered = true });
            info.State = ItemState.Skipped;
            continue;
          }
          var sourceExists = _fs.GetEntry(info.Intent.Source) is not null;
          var destExists = _fs.GetEntry(info.Intent.Destination) is not null;
          // Destination present and source gone means the move completed before the moved record
          // was written.
          if (destExists && !sourceExists)
          {
            _journal.Append(new JournalRecord { Type = "moved", OperationId = op.OperationId, Timestamp = Now(), Seq = seq, Recovered = true });
            info.State = ItemState.Moved;
          }
          else
          {
            // source lost, or both exist (interrupted post-copy): remove the orphan, keep the source
            if (destExists && sourceExists) TryDelete(info.Intent.Destination);
            _journal.Append(new JournalRecord { Type = "skipped", OperationId = op.OperationId, Timestamp = Now(), Seq = seq, Reason = "interrupted", Recovered = true });
            info.State = ItemState.Skipped;
          }
        }
        opened.Add(op.OperationId);
        // Every resumed operation is then rolled back, so an interrupted batch returns its files
        // rather than being completed.
        results.Add(RollbackCore(op, recovered: true));
      }
      return new RecoveryResult(opened, results);
    }
  }

  /// <summary>
  /// Remove quarantined files whose operation ended longer ago than
  /// <paramref name="retention"/>. Open operations are never purged.
  /// </summary>
  public int Purge(TimeSpan retention)
  {
    lock (_gate)
    {
      var purged = 0;
      var cutoff = _options.Time.GetUtcNow() - retention;
      var ops = JournalState.Build(_journal.ReadAll());
      foreach (var op in ops.Values)
      {
        // FinishedAt must be at or before now minus retention; with 30 days' retention an
        // operation that ended 29 days ago is kept.
        if (op.IsOpen || op.FinishedAt > cutoff) continue;
        foreach (var (seq, info) in op.Items)
        {
          if (info.State != ItemState.Moved) continue;     // restored / already purged are terminal
          var path = info.Intent.Destination;
          if (!IsQuarantinePath(path, op.OperationId))
          {
            // an out-of-quarantine destination could be a link or a real file elsewhere
            _journal.Append(new JournalRecord { Type = "skipped", OperationId = op.OperationId,
              Timestamp = Now(), Seq = seq, Reason = JournalPathOutsideQuarantine });
            continue;
          }
          var e = _fs.GetEntry(path);
          // a link or a directory is never followed or deleted
          if (e is not null && !e.IsLink && !e.IsDirectory)
          {
            try { _fs.DeleteFile(path); }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { continue; }
          }
          _journal.Append(new JournalRecord { Type = "purged", OperationId = op.OperationId, Timestamp = Now(), Seq = seq });
          purged++;
        }
        // remove the operation directory when empty
        if (IsSafeOpDirectory(op.OperationId)) _fs.TryDeleteEmptyDirectory(Path.Combine(_qRoot, op.OperationId));
      }
      return purged;
    }
  }

  private static bool IsSafeOpDirectory(string operationId)
      => operationId.Length > 0
      && operationId.IndexOfAny(['/', '\\', ':', '\0']) < 0
      && operationId is not ("." or "..");

  public void Dispose() => _journal.Dispose();
}

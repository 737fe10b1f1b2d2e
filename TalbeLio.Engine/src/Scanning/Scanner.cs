using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using TalbeLio.Core.Model;
using TalbeLio.Core.Paths;
using TalbeLio.Core.Rules;
using TalbeLio.Engine.IO;

namespace TalbeLio.Engine.Scanning;

/// <summary>
/// Streaming scanner. Walks every compiled target, matches files against their rule
/// and yields findings as they are produced, skipping duplicates by path and,
/// optionally, by file identity. Cancellation is checked once per target.
/// </summary>
public sealed class Scanner
{
    public WalkStatistics Statistics { get; }

    public Scanner(IFileSystem fs, RuleMatcher matcher, ScannerOptions? options = null)
    {
        _fs = fs;
        _matcher = matcher;
        _options = options ?? new ScannerOptions();
        Statistics = new WalkStatistics();
    }

    /// <summary>
    /// Scan every compiled target, yielding findings as soon as they are produced. Per
    /// target every file in scope is snapshotted, matched against the target's rule and
    /// emitted if matched. The source rule's process-names list is carried on the
    /// finding.
    /// </summary>
    public async IAsyncEnumerable<Finding> ScanAsync(
        IProgress<ScanProgress>? progress = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Windows paths are compared without regard to case, so "A.tmp" and "a.tmp" count as one
        // finding. Other platforms compare them exactly.
        var seen = new ConcurrentDictionary<string, byte>(_matcher.PathPlatform == PathPlatform.Windows
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
        var seenIdentities = new ConcurrentDictionary<FileIdentity, byte>();
        long reclaimedBytes = 0;
        long findingCount = 0;
        // One timestamp is used for the whole scan, so file ages stay comparable across targets
        // however long the walk takes.
        var now = _options.Time.GetUtcNow();

        foreach (var target in _matcher.Targets)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new ScanProgress(target.Rule.Id, Statistics.Files, findingCount, reclaimedBytes));

            var root = target.Root.Value;
            var enumerable = FileWalker.WalkAsync(
                _fs,
                root,
                target.ShouldDescend,
                _options.MaxDegreeOfParallelism,
                Statistics,
                ct).ConfigureAwait(false);
            await using var walkEnumerator = enumerable.GetAsyncEnumerator();

            while (await walkEnumerator.MoveNextAsync())
            {
                var walk = walkEnumerator.Current;
                var entry = walk.Entry;
                // Age is clamped at zero so that a file with a write time later than the scan
                // start reads as 0 hours old, never negative.
                var match = _matcher.MatchInTarget(target, entry.FullPath, Math.Max(0, (now - entry.LastWriteUtc).TotalHours), entry.Length);
                if (match is null) continue;
                // Dedup by the matched path runs before the identity lookup, so a path seen under
                // an earlier target costs no identity call and is never reported twice, even when
                // identity capture is off.
                if (!seen.TryAdd(match.Path.Value, 0)) continue;
                FileIdentity? identity = null;
                var nlinks = 1;
                if (_options.CaptureIdentity)
                {
                    identity = _fs.GetIdentity(entry.FullPath, out nlinks);
                    // A second hard link or alias of a file already reported is skipped. A null
                    // identity is not deduplicated, so such files fall back to path dedup only.
                    if (identity is { } id && !seenIdentities.TryAdd(id, 0)) continue;
                }

                var snapshot = new FileSnapshot(
                    entry.FullPath,
                    entry.Length,
                    entry.LastWriteUtc,
                    identity,
                    nlinks,
                    _fs.GetAllocatedSize(entry.FullPath));

                var rule = match.Rule;
                // The total adds the logical length, not the allocated size stored on the
                // snapshot. Example: a 10-byte file on 4096-byte clusters adds 10.
                reclaimedBytes += entry.Length;
                findingCount++;
                // Progress is throttled to every 256th finding, for example at 256, 512 and 768,
                // plus the report before each target and the final report.
                if (findingCount % 256 == 0)
                {
                    progress?.Report(new ScanProgress(rule.Id, Statistics.Files, findingCount, reclaimedBytes));
                }

                yield return new Finding(
                    RuleId: rule.Id,
                    Category: rule.Category,
                    Risk: rule.Risk,
                    Action: rule.Action,
                    Recoverable: rule.Recoverable,
                    I18nKey: rule.I18nKey,
                    Evidence: rule.Evidence,
                    RegenerationCost: rule.RegenerationCost,
                    Requires: rule.Requires,
                    File: snapshot)
                {
                    // Inherited from the source rule.
                    ProcessNames = rule.ProcessNames,
                    UserMedia = match.UserMedia,
                };
            }
        }

        // The final report carries a null rule id to mark that the scan is complete.
        progress?.Report(new ScanProgress(null, Statistics.Files, findingCount, reclaimedBytes));
    }

    /// <summary>One-shot wrapper materialising <see cref="ScanAsync"/> into a list.</summary>
    public async Task<IReadOnlyList<Finding>> ScanAllAsync(CancellationToken ct = default)
    {
        var list = new List<Finding>();
        await foreach (var f in ScanAsync(ct: ct).ConfigureAwait(false))
        {
            list.Add(f);
        }
        return list;
    }

    /// <summary>Resolve the compiled-target root that produced <paramref name="finding"/>,
    /// or null when none matches.</summary>
    public string? RootFor(Finding finding)
    {
        foreach (var t in _matcher.Targets)
        {
            if (t.Rule.Id != finding.RuleId) continue;
            // A finding matches the first target with the same rule whose guard allows its path.
            // When a rule has several roots, the order of the targets decides which root is
            // returned.
            if (_matcher.Guard.Check(t.Root, finding.File.Path).Allowed)
            {
                return t.Root.Value;
            }
        }
        return null;
    }

    private readonly IFileSystem _fs;
    private readonly RuleMatcher _matcher;
    private readonly ScannerOptions _options;
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace TalbeLio.Core.Space;

/// <summary>One scanned record joined with its measured allocated bytes (usage = allocation, NEVER st_size).</summary>
public readonly record struct SizedEntry(UsnEntry Entry, long AllocatedBytes);

public sealed class VolumeAggregationOptions
{
    /// <summary>Directory depth (segments) below the NTFS root beyond which in-depth rows stop.</summary>
    public int MaxDepth { get; init; } = 4;

    /// <summary>Bound on the most-specific in-depth rows handed to the wire.</summary>
    public int MaxEntries { get; init; } = 500;

    /// <summary>Privacy collapse («license-disk-usage-map-wire-contract»): when this returns <see langword="true"/> for an
    /// effective relative path, that directory's files and subtree are folded INTO one row — that exact directory's row at
    /// the top level, its parent's row below it — so only a FULL byte total crosses the wire, never a child path NOR a
    /// child size (a child row could otherwise leak, e.g. a username-bearing folder under C:\Users). Null = never
    /// collapse (the server-app admin view).
    /// </summary>
    public Func<string, bool>? CollapseChildren { get; init; }

    /// <summary>NTFS root directory FRN index; also used as its parent reference and therefore never a row.</summary>
    public ulong RootIndex { get; init; } = 5;
}

/// <summary>
/// A bounded in-depth aggregate over one volume's measured entries — the engine half of the
/// license-disk-usage-map-wire-contract volume budget («per-volume, [depth] ≤ 4, [max entries] ≤ 500»). Every file row is
/// rolled up to an effectively-known ancestor directory, and each reported directory carries its full subtree total (the
/// root row "" carries the whole measured volume); the explicit privacy collapse folds a user profile's children into the
/// profile row. Cloud placeholders and unmeasured files count in their own tallies; orphans (unresolvable parent chain)
/// and measured-but-sizeless files are surfaced, never laundered into numbers.
/// </summary>
public static class VolumeSizeAggregator
{
    /// <summary>
    /// Totals files into directory rows. Directories only anchor paths and never add bytes, so an
    /// empty input still yields the root row "" with zero bytes.
    /// </summary>
    public static VolumeAggregate Aggregate(IEnumerable<SizedEntry> entries, VolumeAggregationOptions? options = null)
    {
        VolumeAggregationOptions o = options ?? new VolumeAggregationOptions();
        // The input is enumerated twice, once to index directories and once to total them, so a
        // one-shot sequence is buffered first.
        IReadOnlyCollection<SizedEntry> rows = entries as IReadOnlyCollection<SizedEntry> ?? [.. entries];

        var dirs = new Dictionary<ulong, UsnEntry>();
        foreach (SizedEntry e in rows)
        {
            if (e.Entry.IsDirectory && e.Entry.Index != o.RootIndex)
            {
                // Directories are keyed by full file reference. TryAdd keeps the first record when
                // a reference repeats, so a duplicate never throws.
                dirs.TryAdd(e.Entry.FileReference, e.Entry);
            }
        }

        // Chain-walk each directory's parent to the root, caching the EFFECTIVE relative path; a broken chain (missing
        // ancestor / cycle / absurd depth) poisons only that chain, never the others, and its subtree is counted an orphan.
        var effective = new Dictionary<ulong, string?>();
        long orphans = 0;

        // Keys compare case-insensitively, matching NTFS names, so "Users" and "users" land in one
        // row.
        var subtree = new Dictionary<string, (long Bytes, long Files)>(StringComparer.OrdinalIgnoreCase) // effective dir → files rolled into it
        {
            [""] = (0L, 0L)
        };
        long total = 0, files = 0, placeholders = 0, unsized = 0;

        foreach (SizedEntry e in rows)
        {
            if (e.Entry.Index == o.RootIndex)
            {
                continue; // the root's own record (never today, but not a double-countable parent either way)
            }

            if (e.Entry.IsDirectory)
            {
                // A directory with an unresolvable chain is counted once per directory record. Its
                // files are counted again as orphans when they are reached below.
                string? dp = EffectivePath(e.Entry.FileReference, dirs, effective, o);
                if (dp is null)
                {
                    orphans++;
                    continue;
                }

                if (!subtree.ContainsKey(dp))
                {
                    subtree[dp] = (0L, 0L); // a directory that owned no measured file still anchors its chain
                }
                continue;
            }

            if (e.Entry.IsCloudPlaceholder)
            {
                placeholders++; // present in the listing, never downloaded — not free space, not counted as bytes
                continue;
            }

            string? fp = EffectivePath(e.Entry.ParentReference, dirs, effective, o);
            if (fp is null)
            {
                orphans++;
                // An orphaned file is still measured, and its bytes are charged to the root row.
                // Without that, TotalBytes would disagree with the root row's total.
                fp = "";
            }

            // A negative allocation marks a file that was not measured. It is tallied apart and
            // never added as zero. This check comes after the orphan check, so a file that is both
            // orphaned and unsized counts in both tallies.
            if (e.AllocatedBytes < 0)
            {
                unsized++;
                continue;
            }

            (long b, long f) = subtree.GetValueOrDefault(fp);
            subtree[fp] = (b + e.AllocatedBytes, f + 1);
            total += e.AllocatedBytes;
            files++;
        }

        // Roll every effective directory's own bytes up into itself and each of its ancestors, so every reported row
        // carries its full subtree total.
        var reported = new Dictionary<string, (long Bytes, long Files)>(StringComparer.OrdinalIgnoreCase);
        // Each effective directory adds its own bytes to itself and to every ancestor. For
        // example, 10 bytes in "A\B" and 5 in "A" give A=15, A\B=10 and ""=15.
        foreach (KeyValuePair<string, (long Bytes, long Files)> kv in subtree)
        {
            string d = kv.Key;
            (long b, long f) = kv.Value;
            // A collapsed directory below the top level (a profile under Users) is reported in its
            // parent's row, so its own name never becomes a row either.
            int own = d.LastIndexOf('\\');
            string anc = own > 0 && (o.CollapseChildren?.Invoke(d) ?? false) ? d[..own] : d;
            while (true)
            {
                (long cb, long cf) = reported.GetValueOrDefault(anc);
                reported[anc] = (cb + b, cf + f);
                if (anc.Length == 0)
                {
                    break; // walked past the root
                }

                // Ancestors are found by cutting at the last backslash. "A\B\C" becomes "A\B",
                // then "A", then "". The root is reached when no separator is left.
                int cut = anc.LastIndexOf('\\');
                anc = cut < 0 ? "" : anc[..cut];
            }
        }

        int Depth(DirectorySize d) => d.Path.Length == 0 ? 0 : d.Path.Count(c => c == '\\') + 1;

        // Rows sort by bytes descending, then shallower first, then ordinal path, so output order
        // is deterministic. Take keeps at least one row even when MaxEntries is zero or negative.
        List<DirectorySize> directories = reported
            .Select(kv => new DirectorySize(kv.Key, kv.Value.Bytes, kv.Value.Files))
            .OrderByDescending(d => d.Bytes)
            .ThenBy(Depth)
            .ThenBy(d => d.Path, StringComparer.Ordinal)
            .Take(Math.Max(1, o.MaxEntries))
            .ToList();

        return new VolumeAggregate(directories, total, files, placeholders, unsized, orphans);
    }

    /// <summary>The client privacy collapse: a username-bearing profile (C:\Users\&lt;name&gt; but not Public) must never cross
    /// the wire as a path — free space NTFS-attributes to it folds into its row's total, never its name.</summary>
    public static Func<string, bool> PrivacyCollapse(string? clientProfile) => path =>
    {
        // These two system folders always collapse at any depth, so none of their children become
        // rows.
        if (path.Equals(@"$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
            || path.Equals(@"System Volume Information", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        string[] segs = path.Split('\\');
        // Only a path of exactly two segments under "Users" can be a profile root. "Users" itself
        // and anything deeper return false.
        if (segs.Length != 2 || !segs[0].Equals("Users", StringComparison.OrdinalIgnoreCase))
        {
            return false; // deep child rows name no one ON THEIR PATH; the profile root is the only leak
        }

        return !segs[1].Equals("Public", StringComparison.OrdinalIgnoreCase) // the shared drop-folder is benign
               && (clientProfile is null || !path.Equals(clientProfile, StringComparison.OrdinalIgnoreCase));
    };

    /// <summary>Folder effective relative path; iterative (deep trees must not blow the stack) and cycle-safe. <see langword="null"/>
    /// = provably unresolvable (not a descendant of NTFS root) — the caller counts the subtree an orphan.</summary>
    private static string? EffectivePath(ulong frn, Dictionary<ulong, UsnEntry> dirs,
                                         Dictionary<ulong, string?> cache, VolumeAggregationOptions o)
    {
        // The low 48 bits of a file reference are the record index, and the high bits are a
        // sequence number. The root is matched on index alone, so any sequence number still
        // resolves to it.
        if ((frn & 0x0000_FFFF_FFFF_FFFFUL) == o.RootIndex) // 48-bit record index of the file reference
        {
            return "";
        }

        if (cache.TryGetValue(frn, out string? hit))
        {
            return hit;
        }

        var chain = new List<ulong>();
        var onChain = new HashSet<ulong>();
        ulong cur = frn;
        string? basePath = null;
        bool resolved = false;
        while (true)
        {
            if ((cur & 0x0000_FFFF_FFFF_FFFFUL) == o.RootIndex)
            {
                basePath = "";
                resolved = true;
                break;
            }

            // A cached null stops the walk with an unresolved result. This makes every descendant
            // of a poisoned chain an orphan too, without walking it again.
            if (cache.TryGetValue(cur, out string? known))
            {
                basePath = known;
                resolved = known is not null;
                break;
            }

            // The walk stops on a missing parent, a repeated reference (a cycle), or a chain
            // longer than 4096 links. Any of these leaves the chain unresolved.
            if (!dirs.TryGetValue(cur, out UsnEntry d) || !onChain.Add(cur) || chain.Count > 4096)
            {
                break; // missing ancestor / cycle / pathological depth → orphaned chain
            }

            chain.Add(cur);
            cur = d.ParentReference;
        }

        // The chain is replayed from the topmost ancestor down, so each link's parent path is
        // already known when its own path is built.
        for (int i = chain.Count - 1; i >= 0; i--)
        {
            if (!resolved)
            {
                cache[chain[i]] = null; // poison the whole unattachable chain so its subtree is counted once, as an orphan
                continue;
            }

            UsnEntry dir = dirs[chain[i]];
            // Depth counts segments of the parent's effective path. With MaxDepth 4, a child of
            // "A\B\C\D" reuses "A\B\C\D" as its path, so everything deeper folds into that row.
            bool pastCap = (basePath!.Length == 0 ? 0 : basePath.Count(c => c == '\\') + 1) >= o.MaxDepth;
            // Collapse is asked about the parent's path, never the child's own. The collapsed
            // directory keeps its own row, and only its descendants fold into it. The root is
            // never asked about.
            string effective = pastCap || (basePath.Length > 0 && (o.CollapseChildren?.Invoke(basePath) ?? false))
                ? basePath // depth cap / privacy: the subtree aggregates into its nearest ALLOWED ancestor's row
                : basePath.Length == 0 ? dir.Name : basePath + "\\" + dir.Name;
            cache[chain[i]] = effective;
            basePath = effective;
        }

        return cache.TryGetValue(frn, out string? found) ? found : null;
    }
}

/// <summary>
/// One scan's picture of a volume: the bounded in-depth rows plus the honest tallies the
/// license-disk-usage-map-wire-contract requires reported AS LISTED (measured subset — never laundered into "free").
/// </summary>
public sealed record VolumeAggregate(IReadOnlyList<DirectorySize> Directories,
                                     long TotalBytes,
                                     long Files,
                                     long CloudPlaceholders,
                                     long Unsized,
                                     long Orphans);

/*
 * Finds groups of byte-identical files under a set of roots by narrowing candidates in stages.
 * Files are walked and filtered by a minimum size, grouped by length, and stripped of entries that
 * share a file identity. The rest are bucketed by a SHA-256 of head and tail bytes and only then
 * confirmed with a SHA-256 of the whole content. FindAsync gathers snapshots and hands them to
 * FindAmongAsync, which callers may also feed directly, while HashGroupAsync runs both hashing
 * passes and drops files it cannot read. The same Statistics object is passed to every walk this
 * instance performs.
 */
using System.Buffers;
using System.Security.Cryptography;
using TalbeLio.Core.Model;
using TalbeLio.Engine.IO;
using TalbeLio.Engine.Scanning;

namespace TalbeLio.Engine.Duplicates;

/// <summary>Design §6.3. Cost order: size → NTFS identity (filter hardlink aliases) → partial head+tail
/// hash → full SHA-256 to confirm.</summary>
public sealed class DuplicateFinderOptions
{
    /// <summary>Files smaller than this are below the reclaim noise floor and not worth hashing.</summary>
    public long MinSizeBytes { get; init; } = 1024 * 1024;

    /// <summary>Bytes sampled from each end before the full hash.</summary>
    public int PartialHashBytes { get; init; } = 64 * 1024;

    /// <summary>
    /// Passed to FileWalker.WalkAsync for each root; hashing afterwards runs one file at a time.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; } = 2;
}

public sealed class DuplicateFinder
{
    private readonly IFileSystem _fs;
    private readonly DuplicateFinderOptions _options;

    public DuplicateFinder(IFileSystem fs, DuplicateFinderOptions? options = null)
    {
        _fs = fs;
        _options = options ?? new DuplicateFinderOptions();
        Statistics = new WalkStatistics();
    }

    public WalkStatistics Statistics { get; }

    public async Task<IReadOnlyList<DuplicateGroup>> FindAsync(IEnumerable<string> roots, CancellationToken ct = default)
    {
        var files = new List<FileSnapshot>();
        var seenPaths = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        foreach (var root in roots)
        {
            await foreach (var w in FileWalker.WalkAsync(_fs, root, (_, _) => true,
                               _options.MaxDegreeOfParallelism, Statistics, ct).ConfigureAwait(false))
            {
                // Math.Max keeps zero-length files out even if MinSizeBytes is set to 0 or below;
                // with the default 1 MiB, a 1,048,575-byte file is skipped.
                if (w.Entry.Length < Math.Max(1L, _options.MinSizeBytes)) continue;
                // On Windows paths compare case-insensitively, so one file reached through two
                // roots, even with different casing, is kept once.
                if (!seenPaths.Add(w.Entry.FullPath)) continue;                  // overlapping roots
                // Identity is left null here, so FindAmongAsync looks it up only for files whose
                // size is shared with another file.
                files.Add(new FileSnapshot(w.Entry.FullPath, w.Entry.Length, w.Entry.LastWriteUtc, null, 1, null));
            }
        }
        return await FindAmongAsync(files, ct).ConfigureAwait(false);
    }

    /// <summary>Grouping over already-walked snapshots, split out so the arithmetic is testable without a real tree walk.</summary>
    public async Task<IReadOnlyList<DuplicateGroup>> FindAmongAsync(IReadOnlyList<FileSnapshot> candidates, CancellationToken ct = default)
    {
        var result = new List<DuplicateGroup>();
        // A file with a unique length cannot have a duplicate, so it is never opened or hashed.
        foreach (var sizeGroup in candidates.GroupBy(f => f.SizeBytes).Where(g => g.Count() > 1))
        {
            ct.ThrowIfCancellationRequested();

            // Hardlink aliases share an NTFS file ID and would hash equal without being duplicates.
            var byIdentity = new List<FileSnapshot>();
            var seenIdentity = new HashSet<FileIdentity>();
            foreach (var f in sizeGroup)
            {
                // A null identity means it could not be resolved; such files are kept without the
                // alias check, while for a known identity the first path seen wins and later
                // aliases are dropped.
                var identity = f.Identity ?? _fs.GetIdentity(f.Path, out _);
                var snap = identity is { } id ? f with { Identity = id } : f;
                if (identity is { } idv && !seenIdentity.Add(idv)) continue;
                byIdentity.Add(snap);
            }
            // Fewer than two distinct files left means nothing in this size can pair up.
            if (byIdentity.Count < 2) continue;

            var byPartial = await HashGroupAsync(byIdentity, partialOnly: true, ct).ConfigureAwait(false);
            foreach (var pBucket in byPartial.Where(g => g.Value.Count > 1))
            {
                // The full hash is read only for files whose partial digests collided, so each
                // reported group is keyed by the full digest plus the shared size.
                var byFull = await HashGroupAsync(pBucket.Value, partialOnly: false, ct).ConfigureAwait(false);
                foreach (var fb in byFull.Where(g => g.Value.Count > 1))
                {
                    result.Add(new DuplicateGroup(fb.Key, sizeGroup.Key,
                        fb.Value.OrderBy(f => f.Path, StringComparer.Ordinal).ToList()));
                }
            }
        }
        // Groups come back largest ReclaimableBytes first; files inside a group are in ordinal
        // path order.
        return result.OrderByDescending(g => g.ReclaimableBytes).ToList();
    }

    private async Task<Dictionary<string, List<FileSnapshot>>> HashGroupAsync(List<FileSnapshot> files, bool partialOnly, CancellationToken ct)
    {
        var map = new Dictionary<string, List<FileSnapshot>>(StringComparer.Ordinal);
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            string digest;
            // A file that vanishes or is locked is left out of the map and so cannot join a group;
            // any other exception propagates to the caller.
            try { digest = partialOnly ? await PartialHashAsync(f, ct).ConfigureAwait(false) : await FullHashAsync(f, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }   // vanished/locked mid-run
            if (!map.TryGetValue(digest, out var bucket)) map[digest] = bucket = [];
            bucket.Add(f);
        }
        return map;
    }

    private async Task<string> PartialHashAsync(FileSnapshot f, CancellationToken ct)
    {
        var n = _options.PartialHashBytes;
        // The pool may hand back a larger array; only the first 2n bytes are ever hashed.
        var buf = ArrayPool<byte>.Shared.Rent(n * 2);
        try
        {
            await using var s = _fs.OpenRead(f.Path);
            var head = await ReadAtLeastAsync(s, buf.AsMemory(0, n), ct).ConfigureAwait(false);
            var tail = 0;
            // With n = 64 KiB, a 100 KiB file is not over 128 KiB, so only its first 64 KiB are
            // hashed; a 200 KiB file gets its first and last 64 KiB. Non-seekable streams hash the
            // head only, and the full hash settles any difference further in.
            if (s.CanSeek && s.Length > n * 2L)   // head and tail both would overlap otherwise → just hash once
            {
                s.Seek(-n, SeekOrigin.End);
                // The tail is written right after the bytes actually read for the head, so the
                // digest covers head then tail with no gap.
                tail = await ReadAtLeastAsync(s, buf.AsMemory(head, n), ct).ConfigureAwait(false);
            }
            return Convert.ToHexStringLower(SHA256.HashData(buf.AsSpan(0, head + tail)));
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    private async Task<string> FullHashAsync(FileSnapshot f, CancellationToken ct)
    {
        await using var s = _fs.OpenRead(f.Path);
        var digest = await SHA256.HashDataAsync(s, ct).ConfigureAwait(false);
        return Convert.ToHexStringLower(digest);
    }

    /// <summary>
    /// throwOnEndOfStream false returns a short count at end of file instead of throwing, so files
    /// shorter than n hash just the bytes they have.
    /// </summary>
    private static async Task<int> ReadAtLeastAsync(Stream s, Memory<byte> buffer, CancellationToken ct)
        => await s.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct).ConfigureAwait(false);
}

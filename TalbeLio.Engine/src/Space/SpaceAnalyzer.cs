/*
 * Walks a directory tree in parallel to measure disk usage. The root goes into an unbounded
 * channel. Each worker reads one directory through Walk.Read, which attaches file and directory
 * nodes to the tree and returns the subdirectories to queue next. A shared pending counter closes
 * the channel once no directory is queued or in progress. When the walk ends, Finalize rolls the
 * totals up the tree and Walk.Report gathers the largest files, the per-type totals and the
 * counters, which workers updated with Interlocked calls or under one lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using TalbeLio.Core.Model;
using TalbeLio.Core.Space;

namespace TalbeLio.Engine.Space;

public sealed class SpaceAnalyzerOptions
{
    /// <summary>
    /// Uses the processor count held to between 2 and 8, so 16 cores give 8 workers and 1 core
    /// gives 2.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; } = Math.Clamp(Environment.ProcessorCount, 2, 8);
    /// <summary>
    /// Files past this count in one directory fold into a single OtherFiles node; a negative value
    /// acts as zero.
    /// </summary>
    public int FilesPerDirectory { get; init; } = 24;
    /// <summary>
    /// Zero or less turns off largest-file tracking entirely.
    /// </summary>
    public int LargestFiles { get; init; } = 100;
    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(150);
}

public sealed class RootIsReparsePointException : IOException
{
    public RootIsReparsePointException(string path)
        : base($"'{path}' is a link (reparse point); choose the real folder.") { }
}

public sealed record SpaceProgress(long Files, long Directories, long Bytes, string CurrentDirectory);

/// <summary>
/// Bytes is the on-disk size and LogicalBytes the file length; the walk here fills only the path
/// and both sizes.
/// </summary>
public sealed record SpaceFile(string Path, long Bytes, long LogicalBytes, DateTimeOffset? LastWriteUtc = null);

/// <summary>
/// Read-only disk-usage walk behind the disk map: a parallel walk over an
/// <see cref="ISpaceDirectoryReader"/> that never descends links, counts each hard-linked file
/// once, and builds the display tree, the largest files and the per-type totals.
/// </summary>
public sealed class SpaceAnalyzer
{
    private readonly ISpaceDirectoryReader _reader;
    private readonly SpaceAnalyzerOptions _options;

    public SpaceAnalyzer(ISpaceDirectoryReader reader, SpaceAnalyzerOptions? options = null)
    {
        _reader = reader;
        _options = options ?? new SpaceAnalyzerOptions();
    }

    public async Task<SpaceReport> AnalyzeAsync(string path, IProgress<SpaceProgress>? progress = null, CancellationToken ct = default)
    {
        // Attributes are checked before the directory bit, so a link to a folder raises
        // RootIsReparsePointException rather than being walked.
        var attributes = File.GetAttributes(path); // a missing root throws here
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new RootIsReparsePointException(path);
        if ((attributes & FileAttributes.Directory) == 0) throw new DirectoryNotFoundException(path);

        var walk = new Walk(this, progress, _reader.ClusterSize(path));
        var root = new SpaceNode(path, SpaceNodeKind.Directory, parent: null);
        var queue = Channel.CreateUnbounded<(SpaceNode Node, string Path)>();
        // Starts at 1 because the root is queued before any worker runs.
        int pending = 1;
        queue.Writer.TryWrite((root, path));

        // At least one worker runs even when MaxDegreeOfParallelism is zero or negative.
        var workers = Enumerable.Range(0, Math.Max(1, _options.MaxDegreeOfParallelism)).Select(_ => Task.Run(async () =>
        {
            await foreach (var (node, dir) in queue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    foreach (var child in walk.Read(node, dir))
                    {
                        // The count rises before the child is written, so another worker finishing
                        // at the same moment cannot see zero and close the channel while this
                        // child is still unqueued.
                        Interlocked.Increment(ref pending);
                        queue.Writer.TryWrite(child);
                    }
                }
                finally
                {
                    // pending counts queued and in-progress directories; zero ends the walk
                    if (Interlocked.Decrement(ref pending) == 0) queue.Writer.TryComplete();
                }
            }
        }, ct)).ToArray();

        try
        {
            await Task.WhenAll(workers).ConfigureAwait(false);
        }
        finally
        {
            // Closes the writer on every exit path, including cancellation or a faulted worker;
            // calling it again after a normal finish has no effect.
            queue.Writer.TryComplete();
        }
        // A token cancelled after the walk has finished still ends the call with
        // OperationCanceledException instead of a report.
        ct.ThrowIfCancellationRequested();

        // Directory nodes hold no totals until this runs, so it must come before the report is
        // built.
        Finalize(root);
        return walk.Report(root);
    }

    /// <summary>Rolls sizes and counts up from the leaves and sorts every level biggest first.</summary>
    private static void Finalize(SpaceNode root)
    {
        // An explicit stack keeps a very deep tree from exhausting the call stack.
        var preorder = new List<SpaceNode>();
        var stack = new Stack<SpaceNode>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            preorder.Add(node);
            foreach (var child in node.Children) stack.Push(child);
        }

        // backwards over the pre-order list visits every child before its parent
        for (var i = preorder.Count - 1; i >= 0; i--)
        {
            var node = preorder[i];
            if (!node.IsDirectory) continue;
            // File and OtherFiles nodes already carry the sizes set in Read, so only directories
            // are summed here.
            node.Bytes = node.Children.Sum(c => c.Bytes);
            node.LogicalBytes = node.Children.Sum(c => c.LogicalBytes);
            node.FileCount = node.Children.Sum(c => c.FileCount);
            // Each subdirectory counts itself plus its own subdirectories: two children, one of
            // which holds three folders, give 2 + 3 = 5.
            node.DirectoryCount = node.Children.Where(c => c.IsDirectory).Sum(c => 1 + c.DirectoryCount);
            node.SortChildren();
        }
    }

    /// <summary>The shared state of one analysis; every member is safe to call from several workers.</summary>
    private sealed class Walk(SpaceAnalyzer owner, IProgress<SpaceProgress>? progress, long cluster)
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Lock _gate = new();
        /// <summary>
        /// Holds identities already seen, so the first name of a hard-linked file is counted and
        /// later names are skipped.
        /// </summary>
        private readonly ConcurrentDictionary<FileIdentity, byte> _linked = new();
        /// <summary>
        /// A min-heap keyed by bytes, so the smallest kept file is always on top.
        /// </summary>
        private readonly PriorityQueue<SpaceFile, long> _largest = new();
        private readonly Dictionary<string, (long Bytes, long Files)> _extensions = new(StringComparer.Ordinal);
        private long _files, _dirs, _bytes, _links, _cloud, _cloudBytes, _hardLinks, _denied, _special;
        /// <summary>
        /// MinValue marks that no progress has been reported yet, so the first Tick always reports.
        /// </summary>
        private long _lastReport = long.MinValue;

        /// <summary>Reads one directory into <paramref name="node"/>; returns the subdirectories to walk.</summary>
        public List<(SpaceNode, string)> Read(SpaceNode node, string dir)
        {
            var subdirs = new List<(SpaceNode, string)>();
            var entries = new List<SpaceEntry>();
            // Counted before the read, so unreadable directories are included in the directory
            // total.
            Interlocked.Increment(ref _dirs);
            if (!owner._reader.TryRead(dir, entries))
            {
                node.Inaccessible = true;
                Interlocked.Increment(ref _denied);
                return subdirs;
            }

            var files = new List<SpaceNode>();
            var extensions = new Dictionary<string, (long Bytes, long Files)>(StringComparer.Ordinal);
            foreach (var e in entries)
            {
                // Avoids a doubled separator when the directory already ends with one, as a drive
                // root does.
                var full = dir.EndsWith(owner._reader.Separator) ? dir + e.Name : dir + owner._reader.Separator + e.Name;
                // Checked before IsDirectory so that a linked folder is never queued.
                if (e.IsReparsePoint) { Interlocked.Increment(ref _links); continue; } // never descended
                if (e.IsDirectory)
                {
                    subdirs.Add((node.AddChild(new SpaceNode(e.Name, SpaceNodeKind.Directory, node)), full));
                    continue;
                }
                if (e.IsSpecial) { Interlocked.Increment(ref _special); continue; }
                if (e.IsCloudPlaceholder)
                {
                    // present in the listing but not on disk: counted apart, never as bytes
                    Interlocked.Increment(ref _cloud);
                    Interlocked.Add(ref _cloudBytes, e.Length);
                    continue;
                }
                // the second and later names of one hard-linked file take no further space
                if (e.LinkCount > 1 && e.Identity is { } id && !_linked.TryAdd(id, 0))
                {
                    Interlocked.Increment(ref _hardLinks);
                    continue;
                }

                // Allocated size when the reader knows it, else the length rounded up to whole
                // clusters: 5000 bytes on 4096-byte clusters take 8192.
                var bytes = e.AllocatedBytes ?? (cluster > 0 ? (e.Length + cluster - 1) / cluster * cluster : e.Length);
                files.Add(new SpaceNode(e.Name, SpaceNodeKind.File, node) { Bytes = bytes, LogicalBytes = e.Length, FileCount = 1 });
                var ext = FileTypes.ExtensionOf(e.Name);
                var (b, n) = extensions.GetValueOrDefault(ext);
                extensions[ext] = (b + bytes, n + 1);
                Interlocked.Increment(ref _files);
                Interlocked.Add(ref _bytes, bytes);
                Offer(new SpaceFile(full, bytes, e.Length));
            }

            // The biggest files stay single nodes; the rest of the level folds into one OtherFiles node.
            files.Sort(static (a, b) => b.Bytes.CompareTo(a.Bytes));
            var keep = Math.Max(0, owner._options.FilesPerDirectory);
            foreach (var f in files.Take(keep)) node.AddChild(f);
            if (files.Count > keep)
            {
                var rest = files.Skip(keep).ToList();
                // The folded node has an empty name and no children; it carries only the summed
                // sizes and the file count.
                node.AddChild(new SpaceNode(string.Empty, SpaceNodeKind.OtherFiles, node)
                {
                    Bytes = rest.Sum(f => f.Bytes),
                    LogicalBytes = rest.Sum(f => f.LogicalBytes),
                    FileCount = rest.Count,
                });
            }

            // Per-directory totals are merged once per directory, so the shared lock is taken once
            // per level rather than once per file.
            lock (_gate)
            {
                foreach (var (ext, (b, n)) in extensions)
                {
                    var (tb, tn) = _extensions.GetValueOrDefault(ext);
                    _extensions[ext] = (tb + b, tn + n);
                }
            }
            Tick(dir);
            return subdirs;
        }

        private void Offer(SpaceFile file)
        {
            var max = owner._options.LargestFiles;
            if (max <= 0) return;
            lock (_gate)
            {
                // With LargestFiles 3 and the heap holding 10, 20 and 30, a 25-byte file replaces
                // the 10; a file of 10 or less is dropped.
                if (_largest.Count < max) _largest.Enqueue(file, file.Bytes);
                else if (_largest.TryPeek(out _, out var smallest) && file.Bytes > smallest) _largest.EnqueueDequeue(file, file.Bytes);
            }
        }

        /// <summary>At most one progress report per <see cref="SpaceAnalyzerOptions.ProgressInterval"/>.</summary>
        private void Tick(string dir)
        {
            if (progress is null) return;
            var now = _clock.Elapsed.Ticks;
            var last = Interlocked.Read(ref _lastReport);
            // Too soon after the last report, so this tick is skipped.
            if (last != long.MinValue && now - last < owner._options.ProgressInterval.Ticks) return;
            // Only the worker whose compare-exchange succeeds reports; others that read the same
            // timestamp skip this interval.
            if (Interlocked.CompareExchange(ref _lastReport, now, last) != last) return;
            progress.Report(new SpaceProgress(Interlocked.Read(ref _files), Interlocked.Read(ref _dirs), Interlocked.Read(ref _bytes), dir));
        }

        public SpaceReport Report(SpaceNode root)
        {
            lock (_gate)
            {
                // The heap's items come out in no order, so they are sorted here: biggest first,
                // then by path for ties.
                var largest = _largest.UnorderedItems.Select(i => i.Element)
                    .OrderByDescending(f => f.Bytes).ThenBy(f => f.Path, StringComparer.Ordinal).ToList();
                var categories = _extensions
                    .GroupBy(kv => FileTypes.CategoryOf(kv.Key))
                    .Select(g => new SpaceTypeTotal(g.Key, g.Sum(kv => kv.Value.Bytes), g.Sum(kv => kv.Value.Files)))
                    .OrderByDescending(t => t.Bytes).ThenBy(t => t.Key, StringComparer.Ordinal).ToList();
                // files without an extension are listed under their category name
                var extensions = _extensions
                    .Select(kv => new SpaceTypeTotal(kv.Key.Length > 0 ? kv.Key : FileTypes.Other, kv.Value.Bytes, kv.Value.Files))
                    .OrderByDescending(t => t.Bytes).ThenBy(t => t.Key, StringComparer.Ordinal).ToList();
                var stats = new SpaceStatistics(_files, _dirs, _bytes, _links, _cloud, _cloudBytes, _hardLinks, _denied, _special, _clock.Elapsed);
                // The final report is sent regardless of the interval, so the last progress shown
                // matches the result.
                progress?.Report(new SpaceProgress(_files, _dirs, _bytes, root.Name));
                return new SpaceReport(root, largest, categories, extensions, stats);
            }
        }
    }
}

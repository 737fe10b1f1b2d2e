/*
 * Walks a directory tree in parallel and streams each regular file, with its slash-joined path
 * relative to the root, to the caller as an async sequence. Worker tasks share an unbounded queue
 * of directories and a counter of queued but unfinished directories; when that counter reaches
 * zero the queue is completed and the workers exit. Files pass through a bounded channel, so
 * workers pause when the consumer falls behind. Links, cloud placeholders and device entries are
 * counted in the statistics but never yielded, and links are never descended.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using TalbeLio.Engine.IO;

namespace TalbeLio.Engine.Scanning;

/// <summary>Bounded parallel walk. Cycle-safe policy lives <em>here</em>, not in the
/// platform layer: linked entries are recorded and never descended.</summary>
public sealed record WalkedFile(FsEntry Entry, string RelativePath);

public static class FileWalker
{
    /// <summary>
    /// Parallel producer for scans. Workers drain a directory queue and push
    /// candidates to a bounded output channel so hashing/probing stays bounded.
    /// </summary>
    public static async IAsyncEnumerable<WalkedFile> WalkAsync(
        IFileSystem fs, string root, Func<string, int, bool> shouldDescend,
        int maxDegreeOfParallelism, WalkStatistics stats,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var baseRoot = fs.GetEntry(root);
        // A missing root, a plain file or a linked root yields an empty sequence.
        if (baseRoot is null || !baseRoot.IsDirectory || baseRoot.IsLink)
            yield break;

        // Linked to the caller token; the finally below cancels the producer tasks only.
        using var walkCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = walkCts.Token;
        var output = Channel.CreateBounded<WalkedFile>(new BoundedChannelOptions(1024) { SingleReader = true });
        var work = Channel.CreateUnbounded<(string Path, string Relative, int Depth)>();
        // Counts directories queued but not yet fully enumerated.
        int pending = 1; // root queued

        work.Writer.TryWrite((root, string.Empty, 0));

        var workers = Enumerable.Range(0, Math.Max(1, maxDegreeOfParallelism)).Select(_ => Task.Run(async () =>
        {
            await foreach (var (dir, rel, depth) in work.Reader.ReadAllAsync(token).ConfigureAwait(false))
            {
                try
                {
                    stats.Dir();
                    foreach (var e in fs.EnumerateDirectory(dir))
                    {
                        token.ThrowIfCancellationRequested();
                        // Children of the root use the bare name; under "a", entry "b" becomes
                        // "a/b".
                        var childRel = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
                        // Checked before IsDirectory, so a linked directory is never queued.
                        if (e.IsLink)
                        {
                            stats.Link(); // never descend — cycle safety
                        }
                        else if (e.IsDirectory)
                        {
                            // Children of the root are offered at depth 1.
                            if (shouldDescend(childRel, depth + 1))
                            {
                                // Incremented before the write so the counter cannot hit zero
                                // while a child is still waiting in the queue.
                                Interlocked.Increment(ref pending);
                                work.Writer.TryWrite((e.FullPath, childRel, depth + 1));
                            }
                        }
                        else if (e.IsCloudPlaceholder)
                        {
                            stats.Cloud();
                        }
                        else if ((e.Attributes & FileAttributes.Device) != 0)
                        {
                            stats.Special();
                        }
                        else
                        {
                            stats.File();
                            await output.Writer.WriteAsync(new WalkedFile(e, childRel), token).ConfigureAwait(false);
                        }
                    }
                }
                finally
                {
                    // Runs even if enumeration throws, so the counter still falls and the queue
                    // can complete.
                    if (Interlocked.Decrement(ref pending) == 0) work.Writer.TryComplete();
                }
            }
        }, token)).ToArray();

        _ = Task.WhenAll(workers).ContinueWith(t =>
        {
            work.Writer.TryComplete();
            // The first worker fault is passed on, so the consumer's read loop rethrows it.
            output.Writer.TryComplete(t.Exception?.GetBaseException());
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

        try
        {
            await foreach (var item in output.Reader.ReadAllAsync(ct))
                yield return item;
            ct.ThrowIfCancellationRequested();
        }
        finally
        {
            // Reached on normal end, fault or early disposal; workers are cancelled and awaited,
            // and their exceptions are swallowed so disposal does not throw.
            work.Writer.TryComplete();
            walkCts.Cancel();
            try { await Task.WhenAll(workers).ConfigureAwait(false); } catch { }
        }
    }
}

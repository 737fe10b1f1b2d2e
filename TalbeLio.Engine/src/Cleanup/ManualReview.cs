using TalbeLio.Core.Model;
using TalbeLio.Core.Paths;
using TalbeLio.Engine.IO;

namespace TalbeLio.Engine.Cleanup;

/// <summary>
/// Support for the manual-review pages (disk map, leftovers): the one place that
/// turns an explicit user selection of real files into quarantinable findings.
/// </summary>
public static class ManualReview
{
    public const string DiskMapRuleId = "user.diskmap";
    public const string LeftoverRuleId = "user.leftover";

    public const string Category = "user-selected";

    /// <summary>
    /// Upper bound on the files gathered for one folder.
    /// </summary>
    public const int MaxFilesPerFolder = 20000;

    /// <summary>
    /// Wraps one freshly-stat'ed, explicitly selected file as a quarantinable
    /// finding carrying the explicit-confirm caveat, so the review screen always
    /// shows the confirmation.
    /// </summary>
    public static Finding ToFinding(FileSnapshot file, string ruleId) => new(
        RuleId: ruleId,
        Category: Category,
        Risk: Risk.Review,
        Action: "quarantine",
        Recoverable: true,
        I18nKey: "winapp.manual." + (ruleId == LeftoverRuleId ? "leftover" : "diskmap"),
        Evidence: string.Empty,
        RegenerationCost: string.Empty,
        Requires: ["explicit-confirm"],
        File: file);

    /// <summary>
    /// Checks <paramref name="path"/> against the guard for <paramref name="root"/>.
    /// Returns the guard's reason when it is refused, or null.
    /// </summary>
    public static string? DenyReason(PathGuard guard, string root, string path)
    {
        var check = guard.Check(root, path);
        return check.Allowed ? null : check.Reason;
    }

    /// <summary>
    /// Whether <paramref name="folder"/> itself is a reviewable folder: it
    /// normalizes and is not a protected location such as the user folder.
    /// </summary>
    public static bool FolderIsReviewable(PathGuard guard, string folder)
    {
        // A folder that does not normalize is treated as not reviewable rather than raising an
        // error.
        if (!PathNormalizer.TryNormalize(folder, guard.Platform, out var normalized, out _))
            return false;
        return guard.CheckProtected(normalized) is null;
    }

    /// <summary>
    /// The regular files of a manual review folder, gathered depth-first.
    /// Links, placeholders and device files are skipped.
    /// <paramref name="truncated"/> reports a reached <paramref name="max"/> cap;
    /// a truncated folder must be refused outright.
    /// </summary>
    public static IReadOnlyList<FileSnapshot> CollectFiles(
        IFileSystem fs, string folder, CancellationToken ct,
        out bool truncated, int max = MaxFilesPerFolder)
    {
        truncated = false;
        var files = new List<FileSnapshot>();
        var root = fs.GetEntry(folder);
        // A missing root, a file, or a linked root yields an empty list with truncated left false.
        if (root is null || !root.IsDirectory || root.IsLink) return files;

        var pending = new Stack<string>();
        pending.Push(folder);
        while (pending.Count > 0)
        {
            // Cancellation is checked once per directory, not once per entry.
            ct.ThrowIfCancellationRequested();
            foreach (var e in fs.EnumerateDirectory(pending.Pop()))
            {
                // Links are never followed, including directory links, so traversal cannot leave
                // the folder or loop.
                if (e.IsLink || e.IsCloudPlaceholder
                    || (e.Attributes & FileAttributes.Device) != 0) continue;

                if (e.IsDirectory) { pending.Push(e.FullPath); continue; }

                // The cap is checked only when one more file is found beyond it, so exactly max
                // files with nothing after them is not reported as truncated.
                if (files.Count >= max) { truncated = true; return files; }
                files.Add(Snapshot(fs, e));
            }
        }
        return files;
    }

    /// <summary>One explicitly selected file, stat'ed at call time.</summary>
    public static FileSnapshot? SnapshotFile(IFileSystem fs, string path)
    {
        var e = fs.GetEntry(path);
        if (e is null || e.IsDirectory || e.IsLink || e.IsCloudPlaceholder
            || (e.Attributes & FileAttributes.Device) != 0) return null;
        return Snapshot(fs, e);
    }

    private static FileSnapshot Snapshot(IFileSystem fs, FsEntry e)
    {
        // Identity and link count are read at snapshot time so later steps can detect a file that
        // has changed or been replaced.
        var identity = fs.GetIdentity(e.FullPath, out var links);
        return new FileSnapshot(e.FullPath, e.Length, e.LastWriteUtc, identity, links,
            fs.GetAllocatedSize(e.FullPath));
    }
}

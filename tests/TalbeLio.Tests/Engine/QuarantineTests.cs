/*
 * Tests the scan, quarantine, rollback, recovery and purge life cycle on real files under the base
 * class's temp folder. Matcher builds a one-rule pack that matches *.tmp at any depth under
 * {ROOT}/cache, with ROOT mapped to the temp folder. Manager builds a QuarantineManager whose
 * store is the q subfolder, with an optional clock and fault hook. Tests feed Scanner findings or
 * For-built findings into Quarantine, then check the files on disk, the listed operations and the
 * restore outcomes.
 */
using TalbeLio.Core.Model;
using TalbeLio.Core.Paths;
using TalbeLio.Core.Rules;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.Reports;
using TalbeLio.Engine.Scanning;

namespace TalbeLio.Tests.Engine;

public sealed class QuarantineTests : EngineTemp
{
    /// <summary>
    /// Equals what scanner.RootFor returns for this rule's findings, so hand-built requests use the
    /// same root.
    /// </summary>
    private string Root => At("cache");

    /// <summary>
    /// b.log fails the *.tmp pattern and elsewhere/d.tmp lies outside {ROOT}/cache, so neither file
    /// can match.
    /// </summary>
    private RuleMatcher Matcher() => new(
        new RulePack(1, "test", "1.0.0", DateTimeOffset.UnixEpoch, null,
        [
            new Rule("t.tmp", "temp", Risk.Safe, "linux", [new RuleTarget("{ROOT}/cache", ["**/*.tmp"], [], true, null, null)],
                RuleActions.Quarantine, true, [], [], "none", "t.tmp", null),
        ], []),
        "linux", new Dictionary<string, string> { ["ROOT"] = Dir });

    private QuarantineManager Manager(TimeProvider? time = null, Action<string, int>? fault = null) => new(Fs, new QuarantineOptions
    {
        QuarantineRoot = At("q"),
        Guard = new PathGuard(PathPlatform.Posix),
        Time = time ?? TimeProvider.System,
        FaultInjector = fault,
    });

    [Fact]
    public async Task ScanFindsTheRuleFilesOnceAndEndsWithACompleteProgressReport()
    {
        var a = Write("cache/a.tmp");
        var c = Write("cache/sub/c.tmp");
        Write("cache/b.log");
        Write("elsewhere/d.tmp");
        // alias.tmp shares a.tmp's file, so the scanner sees one file under two paths.
        HardLink(a, "cache/alias.tmp");
        var scanner = new Scanner(Fs, Matcher());
        var reports = new List<ScanProgress>();

        var findings = new List<Finding>();
        await foreach (var f in scanner.ScanAsync(new Sink<ScanProgress>(reports.Add))) findings.Add(f);

        // the hard link is the same file as a.tmp or the other way round: one finding for both
        Assert.Equal(2, findings.Count);
        Assert.Contains(c, findings.Select(f => f.File.Path));
        // The 4 equals the files under cache (a.tmp, alias.tmp, b.log and sub/c.tmp).
        // elsewhere/d.tmp is outside the target and not counted.
        Assert.Equal(new ScanProgress(null, 4, 2, 2), reports[^1]);
        Assert.Equal(Root, scanner.RootFor(findings[0]));
    }

    [Fact]
    public async Task QuarantineThenUndoPutsFilesBackAndTheReportShowsTheRunRolledBack()
    {
        var a = Write("cache/a.tmp");
        var c = Write("cache/sub/c.tmp");
        var scanner = new Scanner(Fs, Matcher());
        // An ordinal sort by path puts a.tmp before sub/c.tmp, which fixes the order of the
        // rollback outcomes checked below.
        var findings = (await scanner.ScanAllAsync()).OrderBy(f => f.File.Path, StringComparer.Ordinal).ToList();
        using var q = Manager();

        var op = q.Quarantine(findings.Select(f => new QuarantineRequest(scanner.RootFor(f)!, f)).ToList());
        // Two one-byte files give 2 moved and 2 bytes.
        Assert.Equal(("completed", 2, 2L), (op.Status, op.Moved, op.Bytes));
        Assert.False(File.Exists(a) || File.Exists(c));
        Assert.Equal(2, Assert.Single(q.ListOperations()).ToReport().ItemCount);

        Write("cache/a.tmp", "new"); // the original path is taken again
        var undo = q.Rollback(op.OperationId);
        // a's path is occupied, so it returns as "a (restored).tmp" with its original content "x",
        // while c goes back in place. Repeating the rollback only reports AlreadyRestored for each
        // item.
        Assert.Equal([RestoreOutcome.RestoredRenamed, RestoreOutcome.Restored], undo.Items.Select(i => i.Outcome));
        Assert.Equal("x", File.ReadAllText(At("cache/a (restored).tmp")));
        Assert.True(File.Exists(c));
        Assert.All(q.Rollback(op.OperationId).Items, i => Assert.Equal(RestoreOutcome.AlreadyRestored, i.Outcome));

        var listed = Assert.Single(q.ListOperations());
        // After rollback, the listed operation shows rolled-back, and its report counts 0 items
        // and 0 bytes.
        Assert.Equal(("rolled-back", 0, 0L), (listed.Status, listed.ToReport().ItemCount, listed.ToReport().Bytes));
        var report = ReportExport.Build(new ReportExport.Input
        {
            Findings = findings, Operations = q.ListOperations(), AppVersion = "1.0", RulePackVersion = "1.0.0",
        });
        // The exported report is redacted, and the temp folder's path appears nowhere in its JSON.
        Assert.True(report.Redacted);
        Assert.Equal("rolled-back", Assert.Single(report.Operations!).Status);
        Assert.DoesNotContain(Dir, report.ToJson());
    }

    [Fact]
    public void RecoverPutsBackTheFilesOfAnOperationCutOffMidway()
    {
        var a = Write("cache/a.tmp");
        var b = Write("cache/b.tmp");
        // The hook throws after the second move, so both files leave the cache but the operation
        // is never closed. Dispose then drops this manager with the operation still open.
        var q = Manager(fault: (phase, seq) => { if (phase == "after-move" && seq == 2) throw new IOException("crash"); });
        Assert.Throws<IOException>(() => q.Quarantine([new(Root, For(a)), new(Root, For(b))]));
        q.Dispose();
        Assert.False(File.Exists(a) || File.Exists(b));

        // A new manager over the same quarantine root finds the open operation and rolls it back.
        // A second Recover finds nothing left to recover.
        using var restarted = Manager();
        Assert.True(Assert.Single(restarted.Recover().Rollbacks).Complete);
        Assert.True(File.Exists(a) && File.Exists(b));
        var op = Assert.Single(restarted.ListOperations());
        Assert.Equal(("rolled-back", false), (op.Status, op.IsOpen));
        Assert.Empty(restarted.Recover().RecoveredOperations);
    }

    [Fact]
    public void PurgeDeletesPayloadsOnlyPastTheRetention()
    {
        var clock = new Clock(new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero));
        using var q = Manager(clock);
        var op = q.Quarantine([new(Root, For(Write("cache/a.tmp")))]);

        // At age 0 nothing passes 30 days. After 31 days the one operation is purged, its payload
        // folder is gone, and rollback has no items left.
        Assert.Equal(0, q.Purge(TimeSpan.FromDays(30)));
        clock.Now += TimeSpan.FromDays(31);
        Assert.Equal(1, q.Purge(TimeSpan.FromDays(30)));
        Assert.False(Directory.Exists(At("q/" + op.OperationId)));
        Assert.Empty(q.Rollback(op.OperationId).Items);
    }

    [Fact]
    public void ProcessRefusesWhatTheRequestDoesNotAllow()
    {
        string P(string name) => Write("cache/" + name);
        using var q = Manager();

        // The Info-risk file is not quarantine-actionable. Review risk without the flags needs
        // confirmation, and user media with one flag needs item confirmation. The explicit-confirm
        // and admin requirements skip with the requirement as detail, and only the Review
        // user-media file with both flags set moves.
        var op = q.Quarantine(
        [
            new(Root, For(P("info.tmp"), Risk.Info), true, true),
            new(Root, For(P("review.tmp"), Risk.Review)),
            new(Root, For(P("media.tmp"), userMedia: true), true),
            new(Root, For(P("confirm.tmp"), requires: "explicit-confirm")),
            new(Root, For(P("admin.tmp"), requires: "admin"), true),
            new(Root, For(P("ok.tmp"), Risk.Review, userMedia: true), true, true),
        ]);

        Assert.Equal<(ItemOutcome, string?)>(
        [
            (ItemOutcome.SkippedNotActionable, "quarantine"),
            (ItemOutcome.SkippedNotActionable, "needs-user-confirmation"),
            (ItemOutcome.SkippedNotActionable, "user-media-needs-item-confirmation"),
            (ItemOutcome.SkippedRequirement, "explicit-confirm"),
            (ItemOutcome.SkippedRequirement, "admin"),
            (ItemOutcome.Quarantined, null),
        ], op.Items.Select(i => (i.Outcome, i.Detail)));
        // Skipped files stay where they are, and with one of six moved the operation is partial.
        Assert.True(File.Exists(At("cache/review.tmp")));
        Assert.Equal("partial", Assert.Single(q.ListOperations()).Status);
    }

    [Fact]
    public async Task QuarantineOntoAnotherFilesystemCopiesTheFileAndFreeSpaceComesFromItsOwnMount()
    {
        var a = Write("cache/a.tmp");
        var scanner = new Scanner(Fs, Matcher());
        var finding = Assert.Single(await scanner.ScanAllAsync());
        var shm = Path.Combine("/dev/shm", "tl-q-" + Guid.NewGuid().ToString("N")); // tmpfs, not the temp folder's filesystem
        try
        {
            // The quarantine root is on another mount, so the file cannot simply be renamed. The
            // result is still completed with one move, and the source is gone.
            using var q = new QuarantineManager(Fs, new QuarantineOptions { QuarantineRoot = shm, Guard = new PathGuard(PathPlatform.Posix) });
            var op = q.Quarantine([new QuarantineRequest(scanner.RootFor(finding)!, finding)]);
            Assert.Equal(("completed", 1), (op.Status, op.Moved));
            Assert.False(File.Exists(a));
        }
        finally
        {
            // Cleanup runs in finally so the shared-memory folder is removed even when an
            // assertion fails.
            if (Directory.Exists(shm)) Directory.Delete(shm, true);
        }

        // /procx lies on / although its name begins with the /proc mount's, which has no free space
        Assert.True(Fs.GetFreeSpace("/procx") > 0);
    }
}

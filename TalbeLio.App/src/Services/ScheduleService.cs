using TalbeLio.Engine.Cleanup;
using System.Diagnostics;

namespace TalbeLio.App.Services;

/// <summary>
/// Per-user scheduled safe scan: a Task Scheduler entry that runs the current executable with the
/// scheduled verb, weekly or monthly, with limited rights. The app itself decides at trigger time
/// which findings may be cleaned unattended.
/// </summary>
public static class ScheduleService
{
    public const string TaskName = "TalbeLio\\SafeScan";
    public const string ScheduledArgument = "--scheduled-safe-scan";

    /// <summary>schtasks.exe ships with Windows; no elevation needed for per-user tasks.</summary>
    public static bool Apply(string schedule)
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return false;
        if (schedule == "off")
            return Run("/Delete", "/TN", TaskName, "/F") is 0 or 1; // 0 deleted, 1 not present (idempotent)
        // Any value other than "monthly" (and "off") produces a weekly task.
        var trigger = schedule == "monthly" ? "MONTHLY" : "WEEKLY";
        return Run("/Create", "/F", "/TN", TaskName,
                   "/SC", trigger, "/ST", "12:00", "/RL", "LIMITED",
                   "/TR", $"\"{exe}\" {ScheduledArgument}") == 0;
    }

    private static int Run(params string[] args)
    {
        // ArgumentList escaping keeps the embedded quotes around the path intact.
        var info = new ProcessStartInfo("schtasks.exe") { CreateNoWindow = true, UseShellExecute = false };
        foreach (var a in args) info.ArgumentList.Add(a);
        using var proc = Process.Start(info);
        if (proc is null) return -1;
        // The wait is capped at 15 seconds; a process still running after that reports -1, the
        // same as a failed start.
        proc.WaitForExit(15_000);
        return proc.HasExited ? proc.ExitCode : -1;
    }

    /// <summary>The scheduled verb: scan, quarantine the findings that allow unattended cleanup and
    /// need neither explicit confirmation nor admin rights, then notify when enabled.</summary>
    public static async Task<int> RunScheduledAsync()
    {
        var services = AppServices.Current;
        services.Initialize();
        // Exit code 3 signals that quarantine is unavailable, and nothing is scanned.
        if (services.Quarantine is null) return 3;
        var findings = await services.ScanAsync(null, CancellationToken.None);
        // Only findings that allow unattended cleanup and require neither explicit confirmation
        // nor admin are moved without a user present.
        var eligible = findings.Where(f => f.AllowsUnattended && !f.Requires.Contains("explicit-confirm") && !f.Requires.Contains("admin")).ToList();
        var requests = eligible
            .Select(f => new QuarantineRequest(
                services.Matcher.Targets.First(t => t.Rule.Id == f.RuleId && services.Matcher.Guard.Check(t.Root, f.File.Path).Allowed).Root.Value,
                f, false, false))
            .ToList();
        var op = await services.Quarantine!.QuarantineAsync(requests);
        if (services.Settings.Current.NotifyAfterScheduledScan)
        {
            // Counts come from the operation result: that includes the bytes the move measured
            // (a file that vanished between scan and move no longer counts as a move).
            var moved = op.Items.Count(i => i.Outcome == ItemOutcome.Quarantined);
            // Paths compare case-insensitively, matching Windows file system semantics, so a moved
            // file is never counted again as left over.
            var movedPaths = op.Items.Where(i => i.Outcome == ItemOutcome.Quarantined).Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The first figure is the reclaimable bytes of findings that were not moved, including
            // ineligible ones; e.g. findings of 10, 20 and 30 bytes with the 10-byte one moved
            // report 50. An unpackaged process must register before it can show a notification.
            Notifications.Register(null);
            await Notifications.ShowScheduledResultAsync(findings.Where(f => !movedPaths.Contains(f.File.Path)).Sum(f => f.File.ReclaimableBytes), moved, op.Bytes);
        }
        return 0;
    }
}

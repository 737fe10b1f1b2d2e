/*
 * Collects logon entries in a fixed order: the user Run key, the machine Run key in its 64-bit and
 * 32-bit views, the user and all-users Startup folders, and then logon tasks. Each Run-key and
 * folder entry is paired with its StartupApproved value, read from the subkey Approval picks for
 * its source. SetEnabled writes that value back under the same hive and subkey, or hands scheduled
 * tasks to the Task Scheduler. Because reads and writes share Approval, a value written for an
 * entry is the one read back for it.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace TalbeLio.Windows.Platform.Startup;

/// <summary>
/// Programs started at logon: the Run keys, the Startup folders and logon tasks, each with the
/// enabled state Windows keeps under <see cref="StartupApproved.KeyPath"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public static class StartupApps
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static IReadOnlyList<StartupEntry> Enumerate()
    {
        var entries = new List<StartupEntry>();
        ReadRun(Registry.CurrentUser, StartupSource.RunUser, entries);
        // The machine hive is opened twice with explicit views, so entries registered in the
        // 32-bit view are listed separately as RunMachine32.
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            ReadRun(machine, StartupSource.RunMachine, entries);
        }
        using (var machine32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
        {
            ReadRun(machine32, StartupSource.RunMachine32, entries);
        }
        ReadFolder(Environment.SpecialFolder.Startup, StartupSource.FolderUser, entries);
        ReadFolder(Environment.SpecialFolder.CommonStartup, StartupSource.FolderCommon, entries);
        entries.AddRange(LogonTasks.Enumerate());
        return entries;
    }

    /// <summary>
    /// Tasks are switched through the Task Scheduler; every other entry by its StartupApproved
    /// value (machine-wide ones need administrator rights and otherwise throw
    /// <see cref="UnauthorizedAccessException"/>).
    /// </summary>
    public static void SetEnabled(StartupEntry entry, bool enabled)
    {
        if (entry.Source == StartupSource.ScheduledTask)
        {
            // Subtitle carries the task path; Name is the fallback when it is null.
            LogonTasks.SetEnabled(entry.Subtitle ?? entry.Name, enabled);
            return;
        }
        var (hive, subKey) = Approval(entry.Source);
        // Approval values are always written in the 64-bit view, including the Run32 subkey for
        // 32-bit entries.
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        // CreateSubKey opens the subkey or creates it when Windows has never written one.
        using var key = root.CreateSubKey(StartupApproved.KeyPath + "\\" + subKey, writable: true);
        // The value is named after the entry, the same name ReadRun and ReadFolder look up.
        key.SetValue(entry.Name, StartupApproved.Value(enabled, DateTimeOffset.Now), RegistryValueKind.Binary);
    }

    /// <summary>
    /// ScheduledTask reaches the default arm and throws, so callers route tasks elsewhere first, as
    /// SetEnabled does.
    /// </summary>
    private static (RegistryHive Hive, string SubKey) Approval(StartupSource source) => source switch
    {
        StartupSource.RunUser => (RegistryHive.CurrentUser, "Run"),
        StartupSource.RunMachine => (RegistryHive.LocalMachine, "Run"),
        StartupSource.RunMachine32 => (RegistryHive.LocalMachine, "Run32"),
        StartupSource.FolderUser => (RegistryHive.CurrentUser, "StartupFolder"),
        StartupSource.FolderCommon => (RegistryHive.LocalMachine, "StartupFolder"),
        _ => throw new ArgumentOutOfRangeException(nameof(source)),
    };

    /// <summary>The source's StartupApproved key, opened once for all its entries; null when absent.</summary>
    private static RegistryKey? OpenApproved(StartupSource source)
    {
        var (hive, subKey) = Approval(source);
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        // Returns null when the subkey is missing; the caller owns and disposes the returned key.
        return root.OpenSubKey(StartupApproved.KeyPath + "\\" + subKey);
    }

    private static void ReadRun(RegistryKey hive, StartupSource source, List<StartupEntry> into)
    {
        using var run = hive.OpenSubKey(RunKey);
        if (run is null)
        {
            return;
        }
        // With no approved key every entry reads as enabled, since IsEnabled treats a missing
        // value as enabled.
        using var approved = OpenApproved(source);
        foreach (var name in run.GetValueNames())
        {
            if (name.Length == 0)
            {
                continue; // the key's default value is no entry
            }
            // The command is the value's text; both machine sources mark the entry as needing
            // elevation.
            into.Add(new StartupEntry(name, run.GetValue(name)?.ToString(), source, StartupApproved.IsEnabled(approved?.GetValue(name) as byte[]),
                isRunningAsAdmin: source != StartupSource.RunUser, subtitle: null));
        }
    }

    private static void ReadFolder(Environment.SpecialFolder folder, StartupSource source, List<StartupEntry> into)
    {
        var path = Environment.GetFolderPath(folder);
        // GetFolderPath yields an empty string when the folder is not defined for this user.
        if (path.Length == 0 || !Directory.Exists(path))
        {
            return;
        }
        using var approved = OpenApproved(source);
        foreach (var file in Directory.EnumerateFiles(path))
        {
            // The approval value is keyed by bare file name, not by full path.
            var name = Path.GetFileName(file);
            if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
            {
                continue; // the folder's own view settings
            }
            // Only the all-users folder marks its entries as needing elevation.
            into.Add(new StartupEntry(name, file, source, StartupApproved.IsEnabled(approved?.GetValue(name) as byte[]),
                isRunningAsAdmin: source == StartupSource.FolderCommon, subtitle: null));
        }
    }
}

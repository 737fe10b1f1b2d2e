using System.Runtime.Versioning;
using Microsoft.Win32;
using TalbeLio.Core.Elevation;

namespace TalbeLio.ElevatedHelper;

/// <summary>
/// The machine-wide startup entries as they are now: a value of HKLM <c>Run</c> (64-bit view) or
/// <c>Run</c> in the 32-bit view, or a file in the common Startup folder.
/// </summary>
public sealed class MachineStartupInventory : IMachineStartupInventory
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    [SupportedOSPlatform("windows")]
    public bool Exists(MachineStartupLocation location, string name)
    {
        if (location == MachineStartupLocation.StartupFolder)
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
            return folder.Length > 0 && File.Exists(Path.Combine(folder, name));
        }

        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            location == MachineStartupLocation.Run32 ? RegistryView.Registry32 : RegistryView.Registry64);
        using var run = hive.OpenSubKey(RunKey);
        return run is not null && run.GetValueNames().Contains(name, StringComparer.OrdinalIgnoreCase);
    }
}

using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using TalbeLio.Engine.Apps;
using TalbeLio.Windows.Platform.Shell;

namespace TalbeLio.Windows.Platform.Apps;

/// <summary>
/// Starts an app's own uninstaller (never its quiet one), or removes an MSIX package.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AppUninstaller
{
    public enum Outcome { Started, DoneImmediately, NoUninstaller, Declined, Failed }

    private const int ErrorCancelled = 1223;

    /// <summary>
    /// Started hands back the running uninstaller; an MSIX package is removed before this
    /// returns (DoneImmediately).
    /// </summary>
    public static async Task<(Outcome, IDisposable?)> StartAsync(InstalledApp app)
    {
        if (app.Source == InstalledAppSource.Msix)
        {
            return (app.PackageFullName is { } package ? await RemovePackageAsync(package).ConfigureAwait(false) : Outcome.NoUninstaller, null);
        }
        var launch = app.UninstallString is { } command ? UninstallCommand.Parse(command, Environment.SystemDirectory) : null;
        if (launch is null)
        {
            return (Outcome.NoUninstaller, null);
        }
        try
        {
            // Shell execution lets an uninstaller that asks for administrator rights raise UAC.
            var process = Process.Start(new ProcessStartInfo(launch.FileName, launch.Arguments) { UseShellExecute = true });
            return process is null ? (Outcome.Failed, null) : (Outcome.Started, process);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return (Outcome.Declined, null);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return (Outcome.Failed, null);
        }
    }

    /// <summary>The package name reaches PowerShell through the environment, never as command text.</summary>
    private static async Task<Outcome> RemovePackageAsync(string packageFullName)
    {
        var psi = new ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-Command", "Remove-AppxPackage -Package $env:TALBELIO_PACKAGE" })
        {
            psi.ArgumentList.Add(a);
        }
        psi.Environment["TALBELIO_PACKAGE"] = packageFullName;
        try
        {
            using var process = Process.Start(psi);
            if (process is null)
            {
                return Outcome.Failed;
            }
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode == 0 ? Outcome.DoneImmediately : Outcome.Failed;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            return Outcome.Failed;
        }
    }

    /// <summary>Opens Settings at the installed apps list.</summary>
    public static void OpenInstalledAppsSettings() => ShellActions.Open("ms-settings:appsfeatures");
}

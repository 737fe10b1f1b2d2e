using System.Diagnostics;
using System.Runtime.Versioning;

namespace TalbeLio.Windows.Platform.Shell;

/// <summary>Hand-offs to Explorer and the Store.</summary>
[SupportedOSPlatform("windows")]
public static class ShellActions
{
    /// <summary>The Store page of App Installer, which brings winget.</summary>
    private const string AppInstallerStorePage = "ms-windows-store://pdp/?ProductId=9NBLGGH4NNS1";

    /// <summary>Opens Explorer at the item's folder with the item selected.</summary>
    public static void ShowInExplorer(string path)
        => Open(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), $"/select,\"{path}\"");

    public static void OpenAppInstallerInStore() => Open(AppInstallerStorePage);

    internal static void Open(string target, string arguments = "")
    {
        try
        {
            Process.Start(new ProcessStartInfo(target, arguments) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No handler registered, or the handler refused. Nothing to recover here.
        }
    }
}

using System.Diagnostics;
using System.Runtime.Versioning;
using TalbeLio.Engine.Link;
using TalbeLio.Windows.Platform.Shell;

namespace TalbeLio.Windows.Platform.Link;

/// <summary>The category Windows gives the connected network (NLM_NETWORK_CATEGORY).</summary>
public enum LinkNetworkProfile { Unknown, Public, Private, Domain }

/// <summary>
/// Windows side of the link: asking for the helper's inbound firewall rule through
/// the system's own elevation prompt, and opening the network settings page.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LinkPlatform
{
    private const int ErrorCancelled = 1223;
    private static readonly Guid NetworkListManagerClsid = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");
    private const int NLM_ENUM_NETWORK_CONNECTED = 1;

    /// <summary>
    /// The profile of the connected networks through the Network List Manager. Public as soon as
    /// one connected network is public, since a listener would be reachable there; Unknown when
    /// nothing is connected or the manager cannot be asked.
    /// </summary>
    public static LinkNetworkProfile CurrentProfile()
    {
        var categories = new List<int>();
        try
        {
            dynamic manager = Activator.CreateInstance(Type.GetTypeFromCLSID(NetworkListManagerClsid, throwOnError: true)!)!;
            foreach (dynamic network in manager.GetNetworks(NLM_ENUM_NETWORK_CONNECTED))
            {
                categories.Add((int)network.GetCategory());
            }
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            return LinkNetworkProfile.Unknown;
        }
        // NLM_NETWORK_CATEGORY: 0 public, 1 private, 2 domain authenticated.
        return categories.Contains(0) ? LinkNetworkProfile.Public
            : categories.Contains(1) ? LinkNetworkProfile.Private
            : categories.Contains(2) ? LinkNetworkProfile.Domain
            : LinkNetworkProfile.Unknown;
    }

    /// <summary>
    /// Asks Windows to add the helper's own inbound rule. Windows shows its standard
    /// User Account Control prompt. Declining returns false rather than throwing, so callers
    /// can show the same "still waiting" state they would for any transient failure.
    /// </summary>
    public static async Task<bool> RequestPrivateFirewallRuleAsync(string exePath, int port)
    {
        var psi = new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"),
            LinkFirewall.AddRuleArguments(exePath, port))
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        try
        {
            using var process = Process.Start(psi);
            if (process is null)
            {
                return false;
            }
            await process.WaitForExitAsync().ConfigureAwait(false);
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception exn) when (exn.NativeErrorCode == ErrorCancelled)
        {
            return false; // User Account Control was declined.
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Opens the Windows network status settings page.</summary>
    public static void OpenNetworkSettings() => ShellActions.Open("ms-settings:network-status");
}

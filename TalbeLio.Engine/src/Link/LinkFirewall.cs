using System.Globalization;
using System.Net.NetworkInformation;

namespace TalbeLio.Engine.Link;

/// <summary>Pure helpers building netsh arguments for the Link firewall rule (private profile only).</summary>
public static class LinkFirewall
{
    public const string RuleName = "SafeCleanup Link (Private)";

    /// <summary>
    /// Arguments are validated first because the path is placed inside quotes on a command line.
    /// </summary>
    public static string AddRuleArguments(string exePath, int port)
    {
        Validate(exePath, port);
        return
            $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP localport={port.ToString(CultureInfo.InvariantCulture)} profile=private program=\"{exePath}\" enable=yes";
    }

    /// <summary>
    /// Deletes by name, so every rule with this name is removed.
    /// </summary>
    public static string DeleteRuleArguments() => $"advfirewall firewall delete rule name=\"{RuleName}\"";

    /// <summary>Full netsh command line for adding the rule manually.</summary>
    public static string ManualCommand(string exePath, int port) => "netsh " + AddRuleArguments(exePath, port);

    private static void Validate(string exePath, int port)
    {
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }
        // Quotes, line breaks and NUL are rejected so the path cannot end the quoted value or add
        // arguments; it must also be fully qualified.
        if (string.IsNullOrWhiteSpace(exePath) || exePath.IndexOfAny(['"', '\r', '\n', '\0']) >= 0 || !Path.IsPathFullyQualified(exePath))
        {
            throw new ArgumentException("exe path must be absolute and unquoted", nameof(exePath));
        }
    }
}

using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TalbeLio.Engine.Apps;

/// <summary>
/// A parsed uninstall command, ready to execute directly.
/// </summary>
public sealed record UninstallLaunch(string FileName, string Arguments, bool IsMsi);

/// <summary>
/// UninstallString only — never QuietUninstallString. The quiet command skips safety checks on
/// the app side, so it is never used.
/// </summary>
public static partial class UninstallCommand
{
    /// <summary>
    /// Compared case-insensitively, and only as whole tokens, so "/S" also drops "/s" but "/Sx"
    /// stays.
    /// </summary>
    private static readonly HashSet<string> SilentSwitches = new(StringComparer.OrdinalIgnoreCase)
    {
        "/S", "/silent", "/verysilent", "/quiet", "/q", "/qn", "/qb", "/qb-", "/passive",
        "-s", "-silent", "--silent", "-q", "--quiet", "/force", "--force-uninstall",
    };

    /// <summary>
    /// A braced MSI product code; only this is carried over from an msiexec string, so any other
    /// msiexec switches never reach the command.
    /// </summary>
    [GeneratedRegex(@"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}")]
    private static partial Regex ProductCode();

    /// <summary>
    /// Returns the command to run, or null if the string doesn't describe a safe executable.
    /// Silent and forcing switches are dropped so the uninstaller runs with its own UI.
    /// </summary>
    public static UninstallLaunch Parse(string uninstallString, string system32)
    {
        if (string.IsNullOrWhiteSpace(uninstallString)) return null;
        string s = uninstallString.Trim();

        // Any mention of msiexec, even inside a path, routes here, and the rebuilt command always
        // uninstalls with /x by product code.
        if (s.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            var match = ProductCode().Match(s);
            if (!match.Success) return null;
            // The upper-cased product code is passed on its own; with no code in the string there
            // is nothing to run.
            return new UninstallLaunch(system32.TrimEnd('\\') + "\\msiexec.exe",
                "/x " + match.Value.ToUpperInvariant(), IsMsi: true);
        }

        string executable;
        string rest;
        if (s.StartsWith('"'))
        {
            // The executable ends at the next quote; an unterminated quote gives null rather than
            // guessing.
            int close = s.IndexOf('"', 1);
            if (close < 0) return null;
            executable = s.Substring(1, close - 1);
            rest = s.Substring(close + 1);
        }
        else
        {
            int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe < 0) return null;
            int end = exe + 4;
            if (end < s.Length && s[end] != ' ') return null; // ".exe1"
            executable = s.Substring(0, end);
            rest = s.Substring(end);
        }

        executable = executable.Trim();
        if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        // Only drive-rooted absolute paths pass; UNC and relative paths return null.
        if (executable.Length < 4 || !char.IsAsciiLetter(executable[0]) || executable[1] != ':' || executable[2] != '\\') return null;
        if (executable.IndexOfAny(['*', '?', '<', '>', '|', '"']) >= 0) return null;
        // Any ".." is refused, even inside a file name, so no path can climb out of its folder.
        if (executable.Contains("..", StringComparison.Ordinal)) return null;

        // Quoted arguments stay one token, so a quoted path that contains "/S" is never split into
        // a silent switch.
        string args = string.Join(' ', SplitArgs(rest).Where(a => !SilentSwitches.Contains(a)));
        return new UninstallLaunch(executable, args, IsMsi: false);
    }

    /// <summary>Token split on spaces that keeps quoted runs together.</summary>
    private static IEnumerable<string> SplitArgs(string s)
    {
        var sb = new StringBuilder();
        bool quoted = false;
        foreach (char c in s)
        {
            // Quotes are kept in the token, so a quoted argument never matches a bare switch.
            if (c == '"') { quoted = !quoted; sb.Append(c); continue; }
            if (c == ' ' && !quoted)
            {
                if (sb.Length > 0) { yield return sb.ToString(); sb.Clear(); }
                continue;
            }
            sb.Append(c);
        }
        if (sb.Length > 0) yield return sb.ToString();
    }
}

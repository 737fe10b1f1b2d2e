using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TalbeLio.Core.Elevation;

/// <summary>
/// Exact switch contract for the helper executable: the four recognized
/// switches, each exactly once (no extras are accepted). Switch validation
/// happens before reaching helper logic.
/// </summary>
public sealed partial record HelperLaunchArguments
{
    public HelperLaunchArguments(string PipeName, string Nonce, string ClientSid, int ParentPid)
    {
        this.PipeName = PipeName;
        this.Nonce = Nonce;
        this.ClientSid = ClientSid;
        this.ParentPid = ParentPid;
    }
    public string PipeName { get; init; }
    public string Nonce { get; init; }
    public string ClientSid { get; init; }
    public int ParentPid { get; init; }

    // Account SIDs: S-1-5-21 followed by at least three numeric sub-authorities.
    [GeneratedRegex(@"^S-1-5-21(-[0-9]{1,10}){3,}\z", RegexOptions.CultureInvariant)]
    private static partial Regex AccountSidRegex();

    public static bool IsAccountSid(string? sid)
        => sid != null && sid.Length <= 184
                       && AccountSidRegex().IsMatch(sid);

    public static HelperLaunchArguments Create(string clientSid, int parentPid)
        => new(HelperProtocol.NewPipeName(), HelperProtocol.NewNonce(), clientSid, parentPid);

    public IReadOnlyList<string> ToArgs() =>
    [
        "--pipe", PipeName, "--nonce", Nonce, "--client-sid", ClientSid,
        "--parent-pid", ParentPid.ToString(CultureInfo.InvariantCulture)
    ];

    public static bool TryParse(IReadOnlyList<string> args, out HelperLaunchArguments? result, out string? error)
    {
        result = null;
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Eight tokens means four switch/value pairs. Together with the duplicate check, this
        // forces each of the four switches to appear exactly once.
        if (args.Count != 8) { error = "expected exactly 4 switches"; return false; } // No extras, no missing
        for (int i = 0; i < args.Count; i += 2)
        {
            string key = args[i];
            if (key is not ("--pipe" or "--nonce" or "--client-sid" or "--parent-pid")) { error = "unknown switch"; return false; }
            // Ordinal TryAdd rejects a repeated switch instead of letting a later value silently
            // win.
            if (!map.TryAdd(key, args[i + 1])) { error = "duplicate switch"; return false; }
        }
        if (!HelperProtocol.IsValidPipeName(map["--pipe"])) { error = "bad pipe name"; return false; }
        if (!HelperProtocol.IsValidNonce(map["--nonce"])) { error = "bad nonce"; return false; }
        if (!IsAccountSid(map["--client-sid"])) { error = "bad client sid"; return false; }
        // NumberStyles.None rejects signs, whitespace and separators, so only plain digits parse;
        // values above int.MaxValue also fail.
        if (!int.TryParse(map["--parent-pid"], NumberStyles.None, CultureInfo.InvariantCulture, out int pid) || pid <= 0)
        { error = "bad parent pid"; return false; }
        result = new HelperLaunchArguments(map["--pipe"], map["--nonce"], map["--client-sid"], pid);
        error = null;
        return true;
    }

    /// <summary>No nonce in ToString: never log a launch credential.</summary>
    public override string ToString() => $"pipe={PipeName} sid={ClientSid} parent={ParentPid}";

    public void Deconstruct(out string PipeName, out string Nonce, out string ClientSid, out int ParentPid)
    {
        PipeName = this.PipeName;
        Nonce = this.Nonce;
        ClientSid = this.ClientSid;
        ParentPid = this.ParentPid;
    }
}

/// <summary>
/// Locates the helper binary from an installed app directory. Deliberately does
/// NOT search the current working directory or the user profile: either could
/// be planted by a less privileged user and would then be executed elevated.
/// </summary>
public static class HelperLocator
{
    public const string HelperFileName = "TalbeLio.ElevatedHelper.exe";
    public const string AppFileName = "TalbeLio.exe";

    public static string? Resolve(string? processPath, string? baseDirectory)
    {
        string? dir = null;
        if (!string.IsNullOrEmpty(processPath))
        {
            int sep = LastSeparator(processPath!);
            // The directory is taken from the process path only when that path names the app
            // executable. sep > 0 excludes a bare root path.
            if (sep > 0 && string.Equals(processPath![(sep + 1)..], AppFileName, StringComparison.OrdinalIgnoreCase))
                dir = processPath[..sep];
        }
        if (dir is null && !string.IsNullOrEmpty(baseDirectory))
            dir = baseDirectory!.TrimEnd('\\', '/');

        if (string.IsNullOrEmpty(dir) || !IsFullyQualified(dir))
            return null;

        // A bare drive such as "C:" gets a backslash, because "C:" followed by a file name would
        // be drive-relative.
        char separator = dir.Contains('\\') || dir.Length == 2 ? '\\' : '/';
        return dir + separator + HelperFileName;
    }

    private static int LastSeparator(string p) => Math.Max(p.LastIndexOf('\\'), p.LastIndexOf('/'));

    private static bool IsFullyQualified(string dir)
    {
        bool drive = dir.Length >= 2 && char.IsAsciiLetter(dir[0]) && dir[1] == ':'
                     && (dir.Length == 2 || dir[2] == '/' || dir[2] == '\\');
        // Accepts only a drive-rooted path, a Unix root or a \\?\ prefix. Relative and
        // drive-relative paths are rejected.
        return drive || dir.StartsWith('/') || dir.StartsWith(@"\\?\", StringComparison.Ordinal);
    }
}

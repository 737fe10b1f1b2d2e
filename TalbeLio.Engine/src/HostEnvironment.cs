using System.Runtime.InteropServices;

namespace TalbeLio.Engine;

/// <summary>
/// Resolves the real locations Windows stores your data in.
///
/// A cleaner that hardcodes <c>%LOCALAPPDATA%</c> silently leaves behind every machine
/// where any of those folders were redirected - <b>OneDrive Known Folder Move</b> alone
/// moves Desktop, Documents and Pictures. Every root is therefore asked of the system,
/// not assumed.
/// </summary>
public static class HostEnvironment
{
    /// <summary>
    /// Fixed identifier of the Downloads known folder; SpecialFolder has no member for it, so it is
    /// passed straight to SHGetKnownFolderPath.
    /// </summary>
    static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>Every placeholder the catalog can put in a path, resolved for this host.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static Dictionary<string, string> WindowsTokens()
    {
        // DoNotVerify returns the configured path even when the folder does not exist yet, so a
        // redirected root is never swapped for an empty string.
        static string Folder(Environment.SpecialFolder id) => Environment.GetFolderPath(id, Environment.SpecialFolderOption.DoNotVerify);

        var userProfile = Folder(Environment.SpecialFolder.UserProfile);
        // SYSTEMDRIVE carries no trailing backslash, for example "C:", so the recycler path below
        // can be appended with its own leading separator.
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive")
                          ?? Path.GetPathRoot(Folder(Environment.SpecialFolder.Windows))?.TrimEnd('\\') ?? "C:";

        var tokens = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["TEMP"] = Path.GetTempPath().TrimEnd('\\'),
            ["LOCALAPPDATA"] = Folder(Environment.SpecialFolder.LocalApplicationData),
            ["APPDATA"] = Folder(Environment.SpecialFolder.ApplicationData),
            ["USERPROFILE"] = userProfile,
            ["WINDIR"] = Folder(Environment.SpecialFolder.Windows),
            ["PROGRAMDATA"] = Folder(Environment.SpecialFolder.CommonApplicationData),
            ["PROGRAMFILES"] = Folder(Environment.SpecialFolder.ProgramFiles),
            ["PROGRAMFILESX86"] = Folder(Environment.SpecialFolder.ProgramFilesX86),
            ["SYSTEMDRIVE"] = systemDrive,
            ["DOCUMENTS"] = Folder(Environment.SpecialFolder.MyDocuments),
            ["PICTURES"] = Folder(Environment.SpecialFolder.MyPictures),
            ["VIDEOS"] = Folder(Environment.SpecialFolder.MyVideos),
            ["MUSIC"] = Folder(Environment.SpecialFolder.MyMusic),
            ["DESKTOP"] = Folder(Environment.SpecialFolder.DesktopDirectory),

            // Downloads has no SpecialFolder value: ask the shell for its known folder.
            ["DOWNLOADS"] = KnownFolder(DownloadsFolderId) ?? Path.Combine(userProfile, "Downloads"),
        };

        // The OneDrive root can live outside the profile.
        var oneDrive = Environment.GetEnvironmentVariable("OneDrive");
        // An unset or empty variable leaves the ONEDRIVE token out entirely rather than mapping it
        // to an empty root.
        if (!string.IsNullOrEmpty(oneDrive)) tokens["ONEDRIVE"] = oneDrive;

        // The per-user recycler folder is named by the account's SID, not its name.
        try
        {
            // User is null for some identities; the token is then omitted, and access failures are
            // swallowed so the remaining tokens are still returned.
            var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
            if (sid is not null) tokens["RECYCLEBIN"] = systemDrive + @"\$Recycle.Bin\" + sid;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        { }

        // Empty roots are dropped so no rule can resolve against a blank prefix; SYSTEMDRIVE skips
        // LongPath because a bare drive name has no short components.
        return tokens.Where(kv => !string.IsNullOrEmpty(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Key == "SYSTEMDRIVE" ? kv.Value : LongPath(kv.Value), StringComparer.Ordinal);
    }

    [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetLongPathName(string shortPath, char[]? buffer, uint bufferLength);

    /// <summary>
    /// Expands 8.3 short components (<c>RUNNER~1</c>) to their long names, so a structural
    /// match against a catalog rule written with the expanded root lines up.
    /// </summary>
    public static string LongPath(string path)
    {
        // The Win32 call only exists on Windows.
        if (!OperatingSystem.IsWindows() || !path.Contains('~')) return path;

        // A null buffer makes the call report the required size including the terminator, so a
        // first call of 0 means failure and the input is returned.
        var needed = GetLongPathName(path, null, 0);
        if (needed == 0) return path;
        var buffer = new char[needed];
        var written = GetLongPathName(path, buffer, needed);
        // Success returns the length without the terminator, which must be below the buffer size;
        // a value of needed or more means the path grew in between, so the input is kept.
        return written > 0 && written < needed ? new string(buffer, 0, (int)written) : path;
    }

    /// <summary>Each token mapped under a throwaway root - cataloguing on this map needs ZERO system access.</summary>
    public static Dictionary<string, string> Sandbox(string root, IEnumerable<string> tokens)
        => tokens.Distinct().ToDictionary(t => t, t => Path.Combine(root, t), StringComparer.Ordinal);

    [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int SHGetKnownFolderPath(in Guid rfid, uint flags, nint token, out nint path);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static string? KnownFolder(Guid id)
    {
        // Any nonzero HRESULT yields null, and the caller then falls back to the profile's
        // Downloads folder.
        if (SHGetKnownFolderPath(id, 0, 0, out var p) != 0) return null;
        try
        {
            return Marshal.PtrToStringUni(p);
        }
        finally
        {
            // The shell allocates the string with the COM allocator, so it is freed here even if
            // the conversion throws.
            Marshal.FreeCoTaskMem(p);
        }
    }
}

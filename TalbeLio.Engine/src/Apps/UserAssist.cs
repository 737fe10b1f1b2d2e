using System.Buffers.Binary;

namespace TalbeLio.Engine.Apps;

public static class UserAssist
{
    /// <summary>
    /// How recently <paramref name="app"/> was run, judged by the registry's UserAssist log. A run
    /// counts if its path is anywhere under the install folder, or (for apps that run exactly as
    /// their DisplayIcon says) if it equals that binary. Maximum, not average: an app opened once
    /// after install and opened daily for the last year is in daily use.
    /// </summary>
    public static DateTimeOffset? LastUsedFor(InstalledApp app, IEnumerable<(string Path, DateTimeOffset LastRun)> runs)
    {
        // Roots like "C:\" (length 3) give no folder, or every run on the drive would count.
        string folder = app.InstallLocation is { Length: > 3 } loc ? loc.TrimEnd('\\') + '\\' : null;
        // DisplayIcon is "path,index"; the index and any quotes are removed.
        string exe = app.DisplayIcon?.Split(',')[0].Trim().Trim('"');

        DateTimeOffset? best = null;
        foreach (var (path, lastRun) in runs)
        {
            bool underFolder = folder != null && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
            // Only an .exe icon path counts, so an .ico or .dll icon never matches a run.
            bool isIcon = exe is { Length: > 0 }
                          && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                          && path.Equals(exe, StringComparison.OrdinalIgnoreCase);

            if ((underFolder || isIcon) && (best is null || lastRun > best.Value))
                best = lastRun;
        }
        return best;
    }

    /// <summary>The well-known folders UserAssist references with a leading {GUID}\ token.</summary>
    public static readonly IReadOnlyDictionary<string, Environment.SpecialFolder> KnownFolders =
        new Dictionary<string, Environment.SpecialFolder>(StringComparer.OrdinalIgnoreCase)
        {
            ["{6D809377-6AF0-444B-8957-A3773F02200E}"] = Environment.SpecialFolder.ProgramFiles,
            ["{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}"] = Environment.SpecialFolder.ProgramFilesX86,
            ["{F38BF404-1D43-42F2-9305-67DE0B28FC23}"] = Environment.SpecialFolder.Windows,
            ["{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}"] = Environment.SpecialFolder.System,
            ["{D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27}"] = Environment.SpecialFolder.SystemX86,
            ["{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}"] = Environment.SpecialFolder.LocalApplicationData,
            ["{3EB685DB-65F9-4CF6-A03A-E3EF65729F3D}"] = Environment.SpecialFolder.ApplicationData,
            ["{62AB5D82-FDC1-4DC3-A9DD-070D1D495D97}"] = Environment.SpecialFolder.CommonApplicationData,
        };

    /// <summary>
    /// Decodes a ROT13'd UserAssist value name into an absolute path. A leading known-folder GUID
    /// is resolved through <paramref name="folder"/>; returns null when that yields nothing or the
    /// result isn't a drive-rooted path.
    /// </summary>
    public static string DecodePath(string encodedName, Func<Environment.SpecialFolder, string> folder)
    {
        string decoded = Rot13(encodedName);
        // A braced GUID is 38 characters; the remainder, such as "\App\a.exe", is appended after
        // the resolved folder.
        if (decoded.Length > 38 && decoded[0] == '{' && decoded[37] == '}'
            && KnownFolders.TryGetValue(decoded[..38], out var sf))
        {
            string localized = folder(sf);
            // The folder's trailing backslash is trimmed because the remainder starts with one.
            return string.IsNullOrEmpty(localized) ? null : localized.TrimEnd('\\') + decoded[38..];
        }
        return decoded.Length > 3 && char.IsAsciiLetter(decoded[0]) && decoded[1] == ':' && decoded[2] == '\\'
            ? decoded : null;
    }

    public static string Rot13(string s)
    {
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            // Only ASCII letters rotate; digits, braces and backslashes pass through, so applying
            // it twice restores the text.
            if (c is >= 'a' and <= 'z') chars[i] = (char)('a' + (c - 'a' + 13) % 26);
            else if (c is >= 'A' and <= 'Z') chars[i] = (char)('A' + (c - 'A' + 13) % 26);
        }
        return new string(chars);
    }

    /// <summary>
    /// The FILETIME inside a UserAssist value, or null when absent/implausible. The last-run time
    /// sits at byte 60, so shorter values carry none. Count-only entries store 0.
    /// </summary>
    public static DateTimeOffset? LastRun(ReadOnlySpan<byte> data)
    {
        // The 8-byte time at offset 60 needs at least 68 bytes.
        if (data.Length < 68) return null;
        long ft = BinaryPrimitives.ReadInt64LittleEndian(data[60..]);
        if (ft <= 0) return null;
        try
        {
            var t = DateTimeOffset.FromFileTime(ft);
            // Times outside 2000–2100 are taken as garbage; the result is always in UTC.
            return t.Year is >= 2000 and <= 2100 ? t.ToUniversalTime() : null;
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}

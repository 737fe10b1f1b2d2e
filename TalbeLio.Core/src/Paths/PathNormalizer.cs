using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using TalbeLio.Core.Model;

namespace TalbeLio.Core.Paths;

public sealed class ParseOptions
{
    public static readonly ParseOptions Default = new();

    /// <summary>
    /// Reject UNC if false. Default rejects: the only reasonable caller of UNC is an operator-chosen
    /// external scan root.
    /// </summary>
    public bool AllowUnc { get; init; }

    /// <summary>
    /// Permit the filesystem wildcards <c>*</c> and <c>?</c>. Never set this on untrusted,
    /// user-typed input.
    /// </summary>
    public bool AllowWildcards { get; init; }
}

/// <summary>
/// Turns an arbitrary path (already decoded) into a <see cref="NormalizedPath"/>, rejecting the whole
/// class of inputs exploitable against a de-elevated cleaner:
/// <c>..\</c> traversal, device aliases (<c>\\?\C:</c>, <c>\??\</c>, <c>\\.\</c>), alternate data
/// streams (<c>file.tmp::$DATA</c>), trailing dot/space (<c>CACHE.</c>), reserved names (<c>CON</c>,
/// <c>COM¹</c>, <c>NUL.txt</c>), and Unicode/encoding tricks. Pure string handling — no I/O — so it
/// ports 1:1 to the native planner.
/// </summary>
public static partial class PathNormalizer
{
    public const int WindowsMaxPath = 32_767;
    public const int WindowsMaxSegment = 255;
    public const int PosixMaxPath = 4096;
    public const int PosixMaxSegment = 255;

    private static readonly HashSet<string> Reserved = BuildReserved();

    /// <summary>DOS 8.3 short-name aliases: a tilde, a base of at most 6 chars, optional 1–3 char
    /// extension (<c>EXAMPL~1.TXT</c>). <c>8dot3name=1</c> volumes can alias a deny-listed leaf this
    /// way.</summary>
    [GeneratedRegex(@"^[^~.]{1,6}~[0-9]{1,6}(\.[^.]{1,3})?\z", RegexOptions.Singleline)]
    private static partial Regex ShortNameRegex();

    private static HashSet<string> BuildReserved()
    {
        var set = new HashSet<string>(StringComparer.Ordinal)
        {
            "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$",
            "COM¹", "COM²", "COM³", "LPT¹", "LPT²", "LPT³",
        };
        // This adds COM0–COM9 and LPT0–LPT9.
        for (var i = 0; i < 10; i++) { set.Add("COM" + i); set.Add("LPT" + i); }
        return set;
    }

    /// <summary>
    /// Per-char UTF-16 upper-casing used for security comparison: ASCII letters are folded directly,
    /// surrogate halves are kept as they are, and any other char takes its invariant upper-case form
    /// only when that form is a single char. Compare the output with
    /// <see cref="StringComparer.Ordinal"/>.
    /// </summary>
    public static string FoldCase(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char ch in s)
        {
            // ASCII is folded by arithmetic, independent of culture: 'a' (0x61) becomes 'A'
            // (0x41). Other ASCII chars pass through unchanged.
            if (ch < 0x80) sb.Append(ch is >= 'a' and <= 'z' ? (char)(ch - 32) : ch);
            else if (char.IsSurrogate(ch)) sb.Append(ch); // keep pair halves intact
            else
            {
                // If an upper-case mapping is longer than one char, the original char is kept.
                // This keeps the output the same length as the input, one char per char.
                var u = ch.ToString().ToUpperInvariant();
                sb.Append(u.Length == 1 ? u[0] : ch); // keep the original char if the mapping is not one-to-one
            }
        }
        return sb.ToString();
    }

    public static bool TryNormalize(string path, PathPlatform platform,
                                    out NormalizedPath result, out string reason) =>
        TryNormalize(path, platform, ParseOptions.Default, out result, out reason);

    public static bool TryNormalize(string path, PathPlatform platform, ParseOptions options,
                                    out NormalizedPath result, out string reason)
    {
        result = default!;

        if (string.IsNullOrEmpty(path)) { reason = "empty"; return false; }
        if (path.Contains('\0')) { reason = "nul-char"; return false; }

        return platform switch
        {
            PathPlatform.Windows => ParseWindows(path, options, out result, out reason),
            _ => ParsePosix(path, out result, out reason), // every non-Windows platform shares the POSIX grammar
        };
    }

    public static NormalizedPath Normalize(string path, PathPlatform platform, ParseOptions? options = null)
    {
        if (!TryNormalize(path, platform, options ?? ParseOptions.Default,
                          out var r, out var why))
            throw new ArgumentException($"Path rejected: {why}", nameof(path));
        return r;
    }

    /// <summary>True if the folded name (without extension, trailing spaces trimmed) is a DOS
    /// device name.</summary>
    public static bool IsReservedWindowsName(string segment)
    {
        // Ordinal only: the list is pure ASCII plus fixed superscript code points.
        var dot = segment.IndexOf('.');
        // Only the part before the first dot counts, with trailing spaces trimmed: "NUL.txt" and
        // "CON .log" both reduce to a reserved base.
        var baseName = (dot >= 0 ? segment[..dot] : segment).TrimEnd(' ');
        return Reserved.Contains(FoldCase(baseName));
    }

    /// <summary>Per-segment well-formedness check used by the Windows normalizer. Returns null when
    /// the segment is fine.</summary>
    public static string? CheckWindowsSegment(string seg, ParseOptions options)
    {
        // Traversal is refused rather than resolved. The parsers have already skipped "." before
        // this check.
        if (seg == "..") return "traversal";
        // The volume is split off earlier, so any colon left in a segment is stream syntax such as
        // "file::$DATA".
        if (seg.Contains(':')) return "ads";
        foreach (var c in seg)
        {
            if (c < 0x20) return "invalid-char";
            // AllowWildcards relaxes only '*' and '?'. Quote, angle brackets and pipe are always
            // invalid.
            if (c is '"' or '*' or '<' or '>' or '?' or '|' &&
                !(options.AllowWildcards && c is '*' or '?'))
                return "invalid-char";
        }
        // Windows silently strips trailing dot/space, so "CACHE." and "cache " alias the directory.
        if (seg.EndsWith('.') || seg.EndsWith(' ')) return "trailing-dot-space";
        if (IsReservedWindowsName(seg)) return "reserved-name";
        // This matches aliases such as "PROGRA~1" or "EXAMPL~1.TXT": a base of 1–6 chars without
        // '~' or '.', a tilde and a digit run.
        if (ShortNameRegex().IsMatch(seg)) return "short-name";
        // Windows segment length counts UTF-16 chars, while POSIX counts UTF-8 bytes.
        if (seg.Length > WindowsMaxSegment) return "segment-too-long";
        return null;
    }

    // ------------------------------------------------------------------ Windows

    private static bool ParseWindows(string raw, ParseOptions options,
                                     out NormalizedPath result, out string reason)
    {
        result = default!;

        // NFC before normalization: NTFS does not normalize, so NFD input can name a file the user's
        // allow-list spelled NFC. FormC first closes that disagreement. A lone surrogate has no
        // normal form, so such a path is refused.
        string text;
        try { text = raw.Normalize(NormalizationForm.FormC).Replace('/', '\\'); }
        catch (ArgumentException) { reason = "invalid-unicode"; return false; }

        // Device namespaces.
        if (text.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            text.StartsWith(@"\\.\", StringComparison.Ordinal) ||
            text.StartsWith(@"\??\", StringComparison.Ordinal))
        { reason = "device-path"; return false; }

        // Deny the NT-object-manager entry point outright; it has no place in user-supplied input.
        if (FoldCase(text).Contains("GLOBALROOT", StringComparison.Ordinal))
        { reason = "device-path"; return false; }

        string volume;
        string remainder;
        var isUnc = false;

        if (text.StartsWith(@"\\", StringComparison.Ordinal))
        {
            if (!options.AllowUnc) { reason = "unc"; return false; }
            // The split starts after the leading "\\", so parts[0] is the server and parts[1] the
            // share.
            var parts = text[2..].Split('\\');
            var server = parts.Length > 0 ? parts[0] : "";
            var share = parts.Length > 1 ? parts[1] : "";
            if (server.Length == 0 || share.Length == 0) { reason = "unc"; return false; }
            // Reject exotica inside the host name; forbid ADS/colon the same way as anywhere else.
            foreach (var s in new[] { server, share })
            {
                // Server and share are checked with the default options, so wildcards are refused
                // there even when the caller allows them.
                var bad = CheckWindowsSegment(s, ParseOptions.Default);
                if (bad is not null) { reason = bad; return false; }
            }
            volume = @"\\" + server + @"\" + share;
            remainder = string.Join('\\', parts.Skip(2));
            isUnc = true;
        }
        else if (text.Length >= 3 && char.IsAsciiLetter(text[0]) && text[1] == ':' && text[2] == '\\')
        {
            // Only ASCII letters reach this line, so upper-casing is culture-free.
            volume = char.ToUpperInvariant(text[0]) + ":"; // fold drive case so A:\x == a:\x
            remainder = text[3..];
        }
        else
        {
            // Drive-relative "C:foo", rooted "\foo" and plain relative names all end here.
            reason = "not-absolute"; return false; // refuse relative paths
        }

        var segments = new List<string>();
        foreach (var seg in remainder.Split('\\'))
        {
            // Empty segments from doubled or trailing separators are dropped: "C:\a\\b\" yields
            // [a, b].
            if (seg.Length == 0 || seg == ".") continue;
            var bad = CheckWindowsSegment(seg, options);
            if (bad is not null) { reason = bad; return false; }
            segments.Add(seg);
        }

        var candidate = new NormalizedPath(PathPlatform.Windows, volume,
            ImmutableArray.Create(segments.ToArray()), isUnc);

        // Anything over the limit is rejected rather than silently truncated.
        if (candidate.Value.Length > WindowsMaxPath)
        { reason = "path-too-long"; return false; }

        result = candidate;
        reason = null!;
        return true;
    }

    // ------------------------------------------------------------------ POSIX

    private static bool ParsePosix(string raw, out NormalizedPath result, out string reason)
    {
        result = default!;

        string text;
        try { text = raw.Normalize(NormalizationForm.FormC); }
        catch (ArgumentException) { reason = "invalid-unicode"; return false; } // a lone surrogate has no normal form
        // The POSIX grammar takes no options: UNC and wildcard settings do not apply.
        if (!text.StartsWith('/')) { reason = "not-absolute"; return false; }

        var segments = new List<string>();
        foreach (var seg in text.Split('/'))
        {
            if (seg.Length == 0 || seg == ".") continue;
            if (seg == "..") { reason = "traversal"; return false; }
            // The limit counts bytes, not chars: 128 two-byte UTF-8 chars give 256 bytes and are
            // rejected.
            if (Encoding.UTF8.GetByteCount(seg) > PosixMaxSegment)
            { reason = "segment-too-long"; return false; }
            segments.Add(seg);
        }

        var candidate = new NormalizedPath(PathPlatform.Posix, string.Empty,
            ImmutableArray.Create(segments.ToArray()), false);
        // The whole-path limit is also in UTF-8 bytes, measured on the rebuilt value.
        if (Encoding.UTF8.GetByteCount(candidate.Value) > PosixMaxPath)
        { reason = "path-too-long"; return false; }

        result = candidate;
        reason = null!;
        return true;
    }
}

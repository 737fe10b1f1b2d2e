namespace TalbeLio.Core.Link;

/// <summary>
/// Standard-media-folder policy for pinned-contact sync (privacy rule). Only the
/// Pictures/Videos/Music/OneDrive roots may sync to a pinned contact without confirmation; any
/// other folder needs an explicit per-folder user confirmation first.
/// <para><b><c>standardRoots</c> always comes from <see cref="StandardMediaTokens"/> mapped through the
/// platform known-folder tokens</b> (e.g. <c>Pictures</c> → <c>%USERPROFILE%\Pictures</c>) and
/// <b>never</b> from the peer or from the pairing QR — the peer cannot widen it.</para>
/// </summary>
public static class LinkFolderPolicy
{
    /// <summary>The four policy categories pairing offers by default.</summary>
    public static readonly IReadOnlyList<string> StandardMediaTokens = new[] { "PICTURES", "VIDEOS", "MUSIC", "ONEDRIVE" };

    /// <summary>
    /// Map standard tokens to this machine's known-folder paths for the shareable roots.
    /// ONEDRIVE is included only when the host actually has one.
    /// </summary>
    public static IReadOnlyList<string> StandardMediaRoots(IReadOnlyDictionary<string, string> tokens)
        => StandardMediaTokens.Select(t => tokens.TryGetValue(t, out var v) ? v : null)
            .Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!).ToList();

    /// <summary>True iff <paramref name="folder"/> is exactly a standard root or strictly inside one, on a component boundary (never a raw prefix). Traversal never counts.</summary>
    public static bool IsStandardMediaFolder(string folder, IEnumerable<string> standardRoots, bool ignoreCase)
    {
        // A folder that fails syntactic canonicalization is never standard, so it falls through to
        // per-folder confirmation.
        if (!TryCanonical(folder, out var mine)) return false;
        var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        foreach (var root in standardRoots)
        {
            // An unusable root is skipped rather than failing the whole check, so the other roots
            // still apply.
            if (!TryCanonical(root, out var r)) continue;
            if (string.Equals(mine, r, cmp)) return true;
            // strict-inside on a separator boundary: "<root>/x" valid, "<root>2"/"<root>evil/x" not; a root
            // that keeps its separator ("C:\\", "/") is its own boundary
            if (mine.Length > r.Length && mine.StartsWith(r, cmp)
                && (mine[r.Length] is '/' or '\\' || r[^1] is '/' or '\\')) return true;
        }
        return false;
    }

    /// <summary>The subset of <paramref name="folders"/> that is NOT a standard root (→ per-folder confirmation required).</summary>
    public static IReadOnlyList<string> NonStandardFolders(IEnumerable<string> folders, IEnumerable<string> standardRoots, bool ignoreCase)
    {
        // Materialized once so the roots are not re-enumerated for every folder checked.
        var roots = standardRoots.ToList();
        return folders.Where(f => !IsStandardMediaFolder(f, roots, ignoreCase)).ToList();
    }

    /// <summary>Syntactic-only canonicalization (no filesystem I/O). Rejects empty, relative and traversal paths.</summary>
    private static bool TryCanonical(string path, out string canonical)
    {
        canonical = string.Empty;
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Only POSIX, UNC or drive-letter paths count as absolute; "C:foo" and "Pictures" are
        // rejected.
        var abs = path.StartsWith('/') || path.StartsWith("\\\\", StringComparison.Ordinal) // POSIX or UNC
            || (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '/' or '\\'); // drive
        if (!abs) return false;
        // Any "." or ".." component rejects the path, so "/home/u/Pictures/../secret" cannot pass
        // as inside a root.
        foreach (var part in path.Split('/', '\\'))
            if (part is "." or "..") return false; // traversal never counts as standard
        // Trailing separators are trimmed so "C:\Pictures\" equals "C:\Pictures"; "C:\" is length
        // 3 and kept as is.
        canonical = path.Length > 3 ? path.TrimEnd('/', '\\') : path; // keep "C:\" root intact
        // Trimming "/" or "//" gives an empty string, so the first character is restored to keep
        // the root.
        if (canonical.Length == 0) canonical = path.Substring(0, 1); // "/" stays "/"
        return true;
    }
}

using System.Text.RegularExpressions;
using TalbeLio.Core.Paths;

namespace TalbeLio.Core.Rules;

/// <summary>
/// Resolves `{TOKEN}` path templates against an injected environment map
/// (SPEC §3.5). No lookup of its own — the caller supplies the values, so
/// tests and Core stay platform-free. Unset or empty tokens make
/// substitution come back as null.
/// </summary>
public sealed partial class TemplateResolver
{
    public static readonly string[] KnownTokens =
    [
        "TEMP", "LOCALAPPDATA", "APPDATA", "USERPROFILE", "WINDIR", "PROGRAMDATA",
        "DOWNLOADS", "RECYCLEBIN", "EXTERNAL", "DCIM", "PICTURES", "MOVIES",
    ];

    /// <summary>
    /// Copied into an ordinal map, so token names are case-sensitive and later changes to the
    /// caller's map are not seen.
    /// </summary>
    private readonly Dictionary<string, string> _env = new(StringComparer.Ordinal);

    public TemplateResolver(PathPlatform platform, IReadOnlyDictionary<string, string> env)
    {
        Platform = platform;
        foreach (var (k, v) in env)
        {
            _env[k] = v;
        }
    }

    public PathPlatform Platform { get; }

    [GeneratedRegex(@"\{([A-Z0-9_]+)\}")]
    internal static partial Regex TokenRegex();

    /// <summary>Returns null when a referenced token is unset or empty.</summary>
    public string? Substitute(string template)
    {
        // Set from inside the replace callback, so an unset token nulls the whole result even when
        // other tokens resolve.
        var missing = false;
        var result = TokenRegex().Replace(template, m =>
        {
            // An empty value counts as unset, so "{TEMP}\x" with TEMP="" yields null rather than
            // the rooted "\x".
            if (_env.TryGetValue(m.Groups[1].Value, out var value) && value.Length > 0)
            {
                return value;
            }
            // Replacing with empty here only lets the scan go on; the result is discarded when
            // missing is set.
            missing = true;
            return string.Empty;
        });
        return missing ? null : result;
    }

    /// <summary>
    /// Substitutes and validates in one go; !ok carries the canonical-validator
    /// code (unresolved-token etc).
    /// </summary>
    public bool TryResolve(string template, out NormalizedPath? resolved, out string? error)
    {
        resolved = null;
        var substituted = Substitute(template);
        if (substituted is null)
        {
            error = "unresolved-token";
            return false;
        }
        // Normalizer failures pass their own error code through unchanged.
        if (!PathNormalizer.TryNormalize(substituted, Platform, out var path, out error))
        {
            return false;
        }
        resolved = path;
        error = null;
        return true;
    }
}

/// <summary>
/// Canonical-template overlap detection: the user-media corpus patterns and
/// one built-in base-rule template must be able to address a common path
/// before the glob heuristic runs, so aliases ({PICTURES} vs {DOWNLOADS})
/// cannot bypass the check.
/// </summary>
public static class UserMediaTemplates
{
    private static readonly Dictionary<string, string> Windows = new(StringComparer.Ordinal)
    {
        ["TEMP"] = @"{LOCALAPPDATA}\Temp",
        ["LOCALAPPDATA"] = @"{USERPROFILE}\AppData\Local",
        ["APPDATA"] = @"{USERPROFILE}\AppData\Roaming",
        ["DOWNLOADS"] = @"{USERPROFILE}\Downloads",
        ["DOCUMENTS"] = @"{USERPROFILE}\Documents",
        ["PICTURES"] = @"{USERPROFILE}\Pictures",
        ["VIDEOS"] = @"{USERPROFILE}\Videos",
        ["MUSIC"] = @"{USERPROFILE}\Music",
        ["DESKTOP"] = @"{USERPROFILE}\Desktop",
        ["ONEDRIVE"] = @"{USERPROFILE}\OneDrive",
        ["USERPROFILE"] = @"{SYSTEMDRIVE}\Users\*",
    };

    private static readonly Dictionary<string, string> Android = new(StringComparer.Ordinal)
    {
        ["DCIM"] = "{EXTERNAL}/DCIM",
        ["PICTURES"] = "{EXTERNAL}/Pictures",
        ["MOVIES"] = "{EXTERNAL}/Movies",
        ["DOWNLOADS"] = "{EXTERNAL}/Download",
    };

    private static readonly Regex LeadingToken = new(@"^\{([A-Z0-9_]+)\}");

    /// <summary>
    /// A user-media template's lexical location as folded path segments,
    /// rewriting its own {X} prefix tokens to their canonical paths (a
    /// USERPROFILE match folds to {SYSTEMDRIVE}\Users\*, so an odd
    /// drive/user name cannot slip past). Unknown tokens stay verbatim.
    /// </summary>
    public static IReadOnlyList<string> CanonicalSegments(string template, string platform)
    {
        var canon = platform == "windows" ? Windows : Android;
        var current = template;
        // Caps rewriting at 8 passes, so a cycle between entries cannot loop forever; TEMP takes
        // three passes to reach {SYSTEMDRIVE}.
        for (var guard = 0; guard < 8; guard++)
        {
            var m = LeadingToken.Match(current);
            if (!m.Success || !canon.TryGetValue(m.Groups[1].Value, out var repl))
            {
                break;
            }
            // Only a leading token is expanded, since the tail is kept verbatim; "{PICTURES}\x"
            // becomes "{USERPROFILE}\Pictures\x".
            current = repl + current[m.Length..];
        }
        return current
            .Split(['/', '\\'])
            .Where(s => s.Length > 0 && s != ".")
            .Select(PathNormalizer.FoldCase)
            .ToList();
    }

    private static string[] PlatformsOf(string p) =>
        p == "any" ? ["windows", "android"] : [p];

    /// <summary>
    /// Conservative platform-pair/segment overlap used to reject user-media
    /// corpora before generation.
    /// </summary>
    public static bool Overlap(string root, string rootPlatform, string userMedia, string userMediaPlatform)
    {
        var mediaPlatforms = PlatformsOf(userMediaPlatform);
        foreach (var p in PlatformsOf(rootPlatform))
        {
            // A pair overlaps only on a platform both sides run on; "any" expands to both.
            if (Array.IndexOf(mediaPlatforms, p) < 0)
            {
                continue;
            }
            // Each side is canonicalised per platform, so a mapping defined for only one platform
            // is expanded only on that platform.
            var pathSegs = CanonicalSegments(root, p);
            var ownSegs = CanonicalSegments(userMedia, p);
            // Only the shared prefix is compared, so a root that is an ancestor or descendant of
            // the media location counts as overlapping.
            var n = Math.Min(pathSegs.Count, ownSegs.Count);
            var hit = true;
            for (var i = 0; i < n && hit; i++)
            {
                hit = SegmentGlobsIntersect(pathSegs[i], ownSegs[i]);
            }
            if (hit)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Memoized search over both glob patterns: true only if some shared
    /// segment string matches both. Iterates UTF-32 code-point scalars so
    /// paired surrogates match as units.
    /// </summary>
    public static bool SegmentGlobsIntersect(string p, string q)
    {
        var P = CodePoints(p);
        var Q = CodePoints(q);
        // Memoising on (i, j) bounds the work at about |P|·|Q| states instead of exponential
        // backtracking over stars.
        var memo = new Dictionary<(int, int), bool>();
        bool Go(int i, int j)
        {
            if (memo.TryGetValue((i, j), out var cached))
            {
                return cached;
            }
            bool result;
            if (i == P.Length && j == Q.Length)
            {
                result = true;
            }
            else if (i < P.Length && P[i] == '*')
            {
                // A star either matches nothing in P or absorbs one more symbol of Q and stays
                // put.
                result = Go(i + 1, j) || (j < Q.Length && Go(i, j + 1));
            }
            else if (j < Q.Length && Q[j] == '*')
            {
                result = Go(i, j + 1) || (i < P.Length && Go(i + 1, j));
            }
            else
            {
                // A '?' on either side matches any single code point, but not an empty position.
                result = i < P.Length && j < Q.Length && (P[i] == Q[j] || P[i] == '?' || Q[j] == '?') && Go(i + 1, j + 1);
            }
            memo[(i, j)] = result;
            return result;
        }
        return Go(0, 0);
    }

    private static int[] CodePoints(string s)
    {
        var list = new List<int>(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            // A lone or reversed surrogate is kept as its own unit rather than rejected.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                list.Add(char.ConvertToUtf32(s[i], s[i + 1]));
                i++;
            }
            else
            {
                list.Add(s[i]);
            }
        }
        return [.. list];
    }
}

using TalbeLio.Core.Model;

namespace TalbeLio.Core.Paths;

/// <summary>Outcome of the two-layer containment check.</summary>
public readonly record struct PathGuardResult(bool Allowed, string? Reason, NormalizedPath? Normalized)
{
    public static PathGuardResult Deny(string reason) => new(false, reason, null);
}

/// <summary>Knobs for <see cref="PathGuard"/>. UNC paths are refused unless enabled here.</summary>
public sealed class PathGuardOptions
{
    /// <summary>
    /// Accept UNC paths. Rejected by default.
    /// </summary>
    public bool AllowUnc { get; init; }
}

/// <summary>
/// A protected-path pattern, compiled to one glob matcher per path component (volume first,
/// then each segment). Components are case-folded before matching, and a candidate matches
/// when its leading components agree with the pattern's.
/// </summary>
public sealed class ProtectedPattern
{
    private readonly System.Text.RegularExpressions.Regex[] _matchers;

    private ProtectedPattern(string source, PathPlatform platform, System.Text.RegularExpressions.Regex[] matchers)
    {
        Source = source;
        Platform = platform;
        _matchers = matchers;
    }

    public string Source { get; }
    public PathPlatform Platform { get; }
    public int Length => _matchers.Length;

    /// <exception cref="ArgumentException">The pattern does not normalize on <paramref name="platform"/>.</exception>
    public static ProtectedPattern Compile(string pattern, PathPlatform platform)
    {
        if (!PathNormalizer.TryNormalize(pattern, platform, new ParseOptions { AllowWildcards = true, AllowUnc = true }, out var parsed, out var error))
            throw new ArgumentException($"invalid protected path pattern ({error}): {pattern}", nameof(pattern));
        // The volume is matched as the first component, so a pattern also constrains the drive or
        // share.
        var segments = new[] { parsed!.Volume }.Concat(parsed!.Segments).Select(PathNormalizer.FoldCase);
        return new ProtectedPattern(pattern, platform, segments.Select(SegmentGlob).ToArray());
    }

    internal static System.Text.RegularExpressions.Regex SegmentGlob(string pattern)
    {
        var regex = new System.Text.StringBuilder("^");
        // Only * and ? are wildcards; every other rune is escaped so regex characters in names
        // match literally.
        foreach (var rune in pattern.EnumerateRunes())
            regex.Append(rune.ToString() switch { "*" => ".*", "?" => ".", var c => System.Text.RegularExpressions.Regex.Escape(c) });
        // \z anchors at the true end so a trailing newline cannot pass, and Singleline lets *
        // cross newlines.
        regex.Append("\\z");
        return new System.Text.RegularExpressions.Regex(regex.ToString(),
            System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }

    /// <param name="coversCandidate">True when the folded pattern is a segment prefix of the candidate, so everything under the candidate is protected too.</param>
    internal bool MatchesPrefix(IReadOnlyList<string> foldedKey, out bool coversCandidate)
    {
        // Only components both sides have are compared, so a candidate above the pattern still
        // matches.
        var common = Math.Min(foldedKey.Count, _matchers.Length);
        for (int i = 0; i < common; i++)
            if (!_matchers[i].IsMatch(foldedKey[i])) { coversCandidate = false; return false; }
        // A shorter candidate matches but is not covered: something beneath it is protected, not
        // the whole candidate.
        coversCandidate = foldedKey.Count >= _matchers.Length;
        return true;
    }
}

/// <summary>
/// The security boundary. Everything in TalbeLio funnels through
/// <see cref="Check(string,string)"/> <b>immediately before</b> any delete, rename or symlink
/// follow. Deliberately small and dependency-free so a future native core can port it 1:1.
/// </summary>
/// <remarks>
/// Layer 1 is lexical: normalization rejects traversal, device aliases, ADS, trailing dot/space,
/// reserved names and encoding tricks, and asserts the candidate sits strictly under the scan
/// root. Layer 2 is structural: a candidate is refused if it <i>is</i>, <i>is inside</i> or
/// <i>is an ancestor with children through</i> any protected component path.
/// </remarks>
public sealed class PathGuard
{
    private readonly ParseOptions _parse;
    private readonly List<ProtectedPattern> _protected = new List<ProtectedPattern>();

    public PathGuard(PathPlatform platform, IEnumerable<string>? protectedPaths = null,
                     PathGuardOptions? options = null)
    {
        Platform = platform;
        // Only AllowUnc is carried over, so wildcards always stay off for paths checked by the
        // guard.
        _parse = new ParseOptions { AllowUnc = options?.AllowUnc == true };
        foreach (var p in protectedPaths ?? [])
            _protected.Add(ProtectedPattern.Compile(p, platform));
    }

    public PathPlatform Platform { get; }
    public IReadOnlyList<ProtectedPattern> ProtectedPatterns => _protected;

    /// <summary>
    /// Validate <paramref name="candidate"/> (a leaf path) against the scan <paramref name="root"/>.
    /// </summary>
    public PathGuardResult Check(string root, string candidate)
    {
        // The candidate is parsed first so its specific rejection reason reaches the caller; a bad
        // root only ever reports "root-invalid".
        if (!PathNormalizer.TryNormalize(candidate, Platform, _parse, out var c, out var why))
            return PathGuardResult.Deny(why);
        if (!PathNormalizer.TryNormalize(root, Platform, _parse, out var r, out _))
            return PathGuardResult.Deny("root-invalid");

        return CheckParsed(r, c);
    }

    /// <summary>Performance fast path for hot callers (the scan walker): skip re-parsing a root
    /// the caller has already validated once.</summary>
    public PathGuardResult Check(NormalizedPath root, string candidate)
    {
        if (!PathNormalizer.TryNormalize(candidate, Platform, _parse, out var c, out var why))
            return PathGuardResult.Deny(why);
        // This overload skips re-parsing, so the UNC rule is enforced again here: a root built
        // with other parse options must not slip a UNC path past a guard that refuses UNC.
        if (root.IsUnc && !_parse.AllowUnc)
            return PathGuardResult.Deny("root-invalid");
        return CheckParsed(root, c);
    }

    /// <summary>Shared containment logic for both checks.</summary>
    private PathGuardResult CheckParsed(NormalizedPath r, NormalizedPath c)
    {
        // The scan root itself is never a valid target, even though it is trivially inside itself.
        if (r.Equals(c))
            return PathGuardResult.Deny("is-root");
        // Strict containment means only paths below the root pass, never the root or anything
        // beside it.
        if (!r.IsStrictAncestorOf(c))
            return PathGuardResult.Deny("outside-root");

        var protectedReason = CheckProtected(c);
        return protectedReason is null
            ? new PathGuardResult(true, null, c)
            : PathGuardResult.Deny(protectedReason);
    }

    /// <summary>Layer 2 alone: refuses if the candidate is protected, lies inside a protected
    /// directory, or is an ancestor with children through a protected directory.</summary>
    public string? CheckProtected(NormalizedPath path)
    {
        // With no patterns nothing is protected, and the chain below is not built.
        if (_protected.Count == 0) return null;

        // Build the folded component chain for this path exactly once per candidate rather
        // than once per pattern.
        var chain = new List<string>(path.Segments.Length + 1) { PathNormalizer.FoldCase(path.Volume) };
        foreach (var s in path.Segments) chain.Add(PathNormalizer.FoldCase(s));

        bool ancestor = false;
        foreach (var pat in _protected)
        {
            // Patterns compiled for another platform are ignored, because their component grammar
            // differs.
            if (pat.Platform != path.Platform) continue;
            if (!pat.MatchesPrefix(chain, out var full)) continue;
            // A full match returns at once. An ancestor-only match keeps scanning, because a later
            // pattern may match fully and "protected" outranks "protected-ancestor".
            if (full) return "protected";
            ancestor = true;
        }
        return ancestor ? "protected-ancestor" : null;
    }
}

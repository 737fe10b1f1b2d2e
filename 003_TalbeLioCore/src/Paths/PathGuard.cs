namespace TalbeLio.Core.Paths;

/// <summary>Outcome of validating a candidate deletion path against an approved root.</summary>
public sealed record PathGuardResult(bool Allowed, string Reason, NormalizedPath? Normalized)
{
    public static PathGuardResult Deny(string reason) => new(false, reason, null);
}

/// <summary>Tunables for deletion safety checks.</summary>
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
        var common = System.Math.Min(foldedKey.Count, _matchers.Length);
        for (int i = 0; i < common; i++)
            if (!_matchers[i].IsMatch(foldedKey[i])) { coversCandidate = false; return false; }
        // A shorter candidate matches but is not covered: something beneath it is protected, not
        // the whole candidate.
        coversCandidate = foldedKey.Count >= _matchers.Length;
        return true;
    }
}

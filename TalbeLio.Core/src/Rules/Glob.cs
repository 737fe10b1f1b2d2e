using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TalbeLio.Core.Paths;

namespace TalbeLio.Core.Rules;

/// <summary>
/// Rule glob dialect, tightened per license-privileged-cleanup-posture v0.23.0 (backs the first factory rule):
/// segments are `*` / `?` / literal; `**` as an EXACT whole segment matches any number of segments (zero included).
/// Deliberately NOT globstar-with-suffix (`**suffix`, `a**b`): the first consumer only needs whole-segment descent,
/// and an ignored `**suffix` would silently match everything under the root (the rejected ADR-027 trap). Matching is
/// whole-segment over RELATIVE segment lists; case-insensitive via <see cref="PathNormalizer.FoldCase"/> at compile.
/// The closure checks below (<see cref="CouldMatchBelow"/>, <see cref="MatchesEverythingBelow"/>) are exact over this
/// grammar — ADR-027's rule-closure-compiler decision depends on them being exact, not heuristic.
/// </summary>
public sealed class Glob
{
    private readonly Regex?[] _parts; // null = '**'
    private readonly bool _ci;

    public Glob(string pattern, bool caseInsensitive)
    {
        Pattern = pattern;
        _ci = caseInsensitive;
        // In case-insensitive mode, backslashes are treated as separators as well. Empty and "."
        // segments are dropped, so "a//./b" compiles like "a/b".
        List<string> segs = (caseInsensitive ? pattern.Replace('\\', '/') : pattern).Split('/')
            .Where(s => s.Length > 0 && s != ".").ToList();
        if (segs.Contains(".."))
        {
            // ".." is rejected so a pattern can never climb above the rule root.
            throw new FormatException("glob may not contain '..': " + pattern);
        }

        var list = new List<Regex?>();
        foreach (string s in segs)
        {
            if (s == "**")
            {
                if (list.Count == 0 || list[^1] != null)
                {
                    list.Add(null); // collapse consecutive **
                }

                continue;
            }

            string normalized = s.Normalize(System.Text.NormalizationForm.FormC); // NFC so wildcards substitute per visible char
            list.Add(ProtectedPattern.SegmentGlob(caseInsensitive ? PathNormalizer.FoldCase(normalized) : normalized));
        }

        _parts = list.ToArray();
    }

    public string Pattern { get; }

    public bool IsMatch(IReadOnlyList<string> relSegments)
    {
        string[] segs = _ci ? [.. relSegments.Select(PathNormalizer.FoldCase)] : [.. relSegments];
        // The memo over (pattern index, segment index) bounds the search to parts × segments.
        // Repeated "**" segments would otherwise backtrack exponentially.
        var memo = new Dictionary<(int, int), bool>();
        bool Go(int pi, int si)
        {
            if (memo.TryGetValue((pi, si), out bool r))
            {
                return r;
            }

            // "**" first tries matching zero segments, then consumes one segment and stays on the
            // same part.
            bool res = pi == _parts.Length ? si == segs.Length
                : _parts[pi] is null ? Go(pi + 1, si) || (si < segs.Length && Go(pi, si + 1))
                : si < segs.Length && _parts[pi]!.IsMatch(segs[si]) && Go(pi + 1, si + 1);
            memo[(pi, si)] = res;
            return res;
        }

        return Go(0, 0);
    }

    /// <summary>
    /// Only "/" splits here. A backslash stays inside a segment unless the caller already
    /// normalized it.
    /// </summary>
    public bool IsMatch(string relativePath) => IsMatch(relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>EXACT is-there-a-match-at-or-below: some matching path extends <paramref name="dirSegments"/>
    /// (including it). The traversal-pruning question: false means the subtree is DARK to this glob and the walker may
    /// PRUNE it; a wrong `false` is a SILENT RECALL LOSS, so this is the exact subset search, never a similarity
    /// heuristic (license-privileged-cleanup-posture v0.23.0).</summary>
    public bool CouldMatchBelow(IReadOnlyList<string> dirSegments)
    {
        string[] segs = _ci ? [.. dirSegments.Select(PathNormalizer.FoldCase)] : [.. dirSegments];
        var memo = new Dictionary<(int, int), bool>();
        bool Go(int pi, int si)
        {
            if (memo.TryGetValue((pi, si), out bool r))
            {
                return r;
            }

            bool res =
                si == segs.Length ? pi < _parts.Length
                : pi == _parts.Length ? false
                : _parts[pi] is null ? Go(pi + 1, si) || Go(pi, si + 1)
                : _parts[pi]!.IsMatch(segs[si]) && Go(pi + 1, si + 1);
            memo[(pi, si)] = res;
            return res;
        }

        return Go(0, 0);
    }

    /// <summary>EXACT "every extension of the prefix matches" (ADR-027 exclude closure proof): pattern draining to an
    /// EMPTY remainder after the prefix means the prefix can contain no deeper path, including non-directory paths —
    /// the <see cref="Rule.Explain"/> exclude-dominance law's structural witness. Trailing `**` only, by this grammar.</summary>
    public bool MatchesEverythingBelow(IReadOnlyList<string> dirSegments)
    {
        string[] segs = _ci ? [.. dirSegments.Select(PathNormalizer.FoldCase)] : [.. dirSegments];
        if (_parts.Length == 0 || _parts[^1] is not null)
        {
            return false; // only a trailing ** matches arbitrarily deep extensions
        }

        var memo = new Dictionary<(int, int), bool>();
        int last = _parts.Length - 1;
        bool Go(int pi, int si)
        {
            if (memo.TryGetValue((pi, si), out bool r))
            {
                return r;
            }

            bool res = si == segs.Length ? pi == last
                : pi > last ? false
                : _parts[pi] is null ? pi == last || Go(pi + 1, si) || Go(pi, si + 1)
                : _parts[pi]!.IsMatch(segs[si]) && Go(pi + 1, si + 1);
            memo[(pi, si)] = res;
            return res;
        }

        return Go(0, 0);
    }
}

using TalbeLio.Core.Paths;

namespace TalbeLio.Core.Rules;

public sealed record RuleMatch(Rule Rule, CompiledTarget Target, NormalizedPath Path, bool UserMedia = false);

/// <summary>Checks the pack's rules against <c>PathGuard</c> and matches only safe paths (the rule engine).</summary>
/// <remarks>
/// Safety: for blocked suffixes and protected paths PathGuard wins, whatever a rule says. The executor
/// never takes <see cref="MatchRuleId"/> as input — always <see cref="MatchInTarget"/>.
/// </remarks>
public sealed class RuleMatcher
{
    private readonly PathGuard _userMedia;
    private readonly List<CompiledTarget> _targets = new();
    private readonly List<string> _diagnostics = new();

    /// <summary>The extra revoked ids are only for data from sibling instances; pack data needs only RevokedRuleIds.</summary>
    public RuleMatcher(RulePack pack, string platform, IReadOnlyDictionary<string, string> env, PathGuardOptions? guardOptions = null, PathPlatform? pathPlatform = null, IEnumerable<string>? extraRevokedRuleIds = null)
    {
        // Revoked ids from the pack and the extra list are merged with ordinal comparison, so an
        // id differing only in case is not treated as revoked.
        var revoked = new HashSet<string>(pack.RevokedRuleIds.Concat(extraRevokedRuleIds ?? Array.Empty<string>()), StringComparer.Ordinal);
        Platform = platform;
        // Any platform string other than "windows" falls back to Linux path rules, including
        // "android".
        PathPlatform = pathPlatform ?? (platform == "windows" ? PathPlatform.Windows : PathPlatform.Posix);
        var resolver = new TemplateResolver(PathPlatform, env);

        var protectedResolved = new List<string>();
        foreach (var template in pack.ProtectedPaths)
        {
            if (!RulePlatforms.AppliesTo(template.Platform, platform)) continue;
            var resolved = resolver.Substitute(template.Template);
            // An unresolved protected template is only reported and skipped, so the guard is built
            // from whatever templates did resolve.
            if (resolved is null) { _diagnostics.Add($"protected '{template.Template}': unresolved"); continue; }
            protectedResolved.Add(resolved);
        }
        Guard = new PathGuard(PathPlatform, protectedResolved, guardOptions);

        var userMediaResolved = new List<string>();
        foreach (var template in pack.UserMediaPaths)
        {
            if (!RulePlatforms.AppliesTo(template.Platform, platform)) continue;
            var resolved = resolver.Substitute(template.Template);
            if (resolved is null) { _diagnostics.Add($"user media '{template.Template}': unresolved"); continue; }
            userMediaResolved.Add(resolved);
        }
        _userMedia = new PathGuard(PathPlatform, userMediaResolved, guardOptions);

        // Targets compiled for Windows compare paths case-insensitively; all other platforms
        // compare case-sensitively.
        bool ci = PathPlatform == PathPlatform.Windows;
        foreach (var rule in pack.Rules)
        {
            if (!RulePlatforms.AppliesTo(rule.Platform, platform)) continue;
            // A revoked rule is dropped with all of its targets before any root is resolved, so it
            // never reaches the target list.
            if (revoked.Contains(rule.Id)) { _diagnostics.Add($"rule {rule.Id} revoked"); continue; }
            foreach (var target in rule.Targets)
            {
                if (!resolver.TryResolve(target.Root, out var root, out var reason))
                {
                    _diagnostics.Add($"rule {rule.Id} root '{target.Root}': {reason}");
                    continue;
                }
                // Root is non-null here because TryResolve succeeded.
                _targets.Add(new CompiledTarget(rule, target, root!, ci));
            }
        }
    }

    public string Platform { get; }

    public PathPlatform PathPlatform { get; }

    public PathGuard Guard { get; }

    public IReadOnlyList<CompiledTarget> Targets => _targets;

    public IReadOnlyList<string> Diagnostics => _diagnostics;

    /// <summary>Null when the path is blocked or matches no rule.</summary>
    public RuleMatch? Match(string path, double ageHours, long sizeBytes)
    {
        if (!PathNormalizer.TryNormalize(path, PathPlatform, out var normalized, out _)) return null;
        // The protected-path check runs before any rule, so a protected path returns null even
        // when a rule would accept it.
        if (Guard.CheckProtected(normalized) is not null) return null;
        // Targets are tried in pack order and the first accepting one wins, so earlier rules
        // shadow later ones on overlapping paths.
        foreach (var target in _targets)
        {
            if (target.Accepts(normalized, ageHours, sizeBytes))
            {
                // User media is still matched but flagged, leaving the caller to keep it from
                // becoming a candidate.
                return new RuleMatch(target.Rule, target, normalized, IsUserMedia(normalized));
            }
        }
        return null;
    }

    /// <summary>For auditing: the matched rule id, or null.</summary>
    public string? MatchRuleId(string path, double ageHours, long sizeBytes) => Match(path, ageHours, sizeBytes)?.Rule.Id;

    /// <summary>Whether the path is user-created media (screenshots/recordings/sources); even when reached, it never becomes a candidate.</summary>
    public bool IsUserMedia(NormalizedPath path) => _userMedia.CheckProtected(path) == "protected";

    /// <summary>User-media patterns, kept apart from absolute protection (for the UI that edits policy exclusions).</summary>
    public IReadOnlyList<ProtectedPattern> UserMediaPatterns => _userMedia.ProtectedPatterns;

    /// <summary>The only matching path the executor uses: it accepts only paths confirmed by this target's rule.</summary>
    public RuleMatch? MatchInTarget(CompiledTarget target, string path, double ageHours, long sizeBytes)
    {
        // The guard is checked against this target's own root first, so a path outside that root
        // is rejected before global matching runs.
        if (!Guard.Check(target.Root, path).Allowed) return null;
        var match = Match(path, ageHours, sizeBytes);
        // Reference equality ensures the path was won by this exact compiled target; the same path
        // won first by another target returns null.
        return match is not null && ReferenceEquals(match.Target, target) ? match : null;
    }
}

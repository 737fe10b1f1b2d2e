using TalbeLio.Core.Paths;

namespace TalbeLio.Core.Rules;

public sealed record RuleMatch(Rule Rule, CompiledTarget Target, NormalizedPath Path, bool UserMedia = false);

/// <summary>Pack의 규칙을 <c>PathGuard</c>로 대조해 안전한 경로만 매칭한다 (규칙 엔진).</summary>
/// <remarks>
/// 안전성: 차단 접미사·보호 경로는 규칙이 무엇을 말해도 PathGuard가 이긴다. 실행기는
/// <see cref="MatchRuleId"/>를 입력으로 받지 않는다 — 항상 <see cref="MatchInTarget"/>.
/// </remarks>
public sealed class RuleMatcher
{
    private readonly PathGuard _userMedia;
    private readonly List<CompiledTarget> _targets = new();
    private readonly List<string> _diagnostics = new();

    /// <summary>revoked 형제 인스턴스 데이터 전용. Pack 데이터는 RevokedRuleIds만으로 충분하다.</summary>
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

    /// <summary>경로가 차단됐거나 어떤 규칙에도 해당하지 않으면 null.</summary>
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

    /// <summary>감사용: 매칭된 rule id 또는 null.</summary>
    public string? MatchRuleId(string path, double ageHours, long sizeBytes) => Match(path, ageHours, sizeBytes)?.Rule.Id;

    /// <summary>사용자가 만든 미디어(스크린샷/녹화/소스)인지. 도달해도 후보가 되지 않는다.</summary>
    public bool IsUserMedia(NormalizedPath path) => _userMedia.CheckProtected(path) == "protected";

    /// <summary>절대 보호와 별도인 사용자 미디어 패턴 목록(정책 제외 항목 편집 UI용).</summary>
    public IReadOnlyList<ProtectedPattern> UserMediaPatterns => _userMedia.ProtectedPatterns;

    /// <summary>실행기가 쓰는 유일한 매칭 경로: 이 target의 규칙으로 확인된 경로만 받는다.</summary>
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

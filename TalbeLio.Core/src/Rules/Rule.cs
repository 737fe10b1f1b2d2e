using TalbeLio.Core.Model;

namespace TalbeLio.Core.Rules;

/// <summary>규칙이 적용되는 플랫폼 (규칙 단위).</summary>
public static class RulePlatforms
{
    public const string Windows = "windows";

    public const string Android = "android";

    public const string Any = "any";

    public static bool AppliesTo(string rulePlatform, string target)
    {
        // "any" matches every platform; other values must equal the target exactly, so "Windows"
        // does not match "windows".
        return rulePlatform == Any || string.Equals(rulePlatform, target, StringComparison.Ordinal);
    }
}

/// <summary>규칙 action vocabulary.</summary>
public static class RuleActions
{
    public const string Quarantine = "quarantine";

    public const string Recycle = "recycle";

    public const string DeleteAfterQuarantine = "delete-after-quarantine";

    public const string ReportOnly = "report-only";

    public const string OpenSystemSettings = "open-system-settings";

    public const string DisableStartupEntry = "disable-startup-entry";

    /// <summary>파일/디렉토리를 실제로 옮기거나 지우는 action인지 (report-only류는 아니다).</summary>
    public static bool IsFileDestructive(string action)
    {
        // Only these three actions touch files; report-only, opening settings and disabling a
        // startup entry all return false, as does any unknown action string.
        return action == Quarantine || action == Recycle || action == DeleteAfterQuarantine;
    }
}

/// <summary>플랫폼별 경로 템플릿 1건.</summary>
public sealed record PathTemplate(string Platform, string Template);

/// <summary>목표 식별 1건. root는 치환 변수까지 포함한다.</summary>
public sealed record RuleTarget(
    string Root,
    IReadOnlyList<string> Include,
    IReadOnlyList<string> Exclude,
    bool Recursive,
    double? MinAgeHours,
    long? MinSizeBytes);

/// <summary>컴파일된 규칙 1건.</summary>
public sealed record Rule(
    string Id,
    string Category,
    Risk Risk,
    string Platform,
    IReadOnlyList<RuleTarget> Targets,
    string Action,
    bool Recoverable,
    IReadOnlyList<string> Requires,
    IReadOnlyList<string> ProcessNames,
    string? RegenerationCost,
    string I18nKey,
    string? Evidence)
{
    /// <summary>실행기로 넘길 수 있는 규칙인지: 파괴적 action + 액션 가능 risk.</summary>
    public bool IsActionable => Risk.IsActionable() && RuleActions.IsFileDestructive(Action);
}

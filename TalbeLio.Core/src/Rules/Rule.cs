using TalbeLio.Core.Model;

namespace TalbeLio.Core.Rules;

/// <summary>Platforms a rule applies to (set per rule).</summary>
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

/// <summary>Rule action vocabulary.</summary>
public static class RuleActions
{
    public const string Quarantine = "quarantine";

    public const string Recycle = "recycle";

    public const string DeleteAfterQuarantine = "delete-after-quarantine";

    public const string ReportOnly = "report-only";

    public const string OpenSystemSettings = "open-system-settings";

    public const string DisableStartupEntry = "disable-startup-entry";

    /// <summary>Whether the action actually moves or deletes files/directories (report-only and the like do not).</summary>
    public static bool IsFileDestructive(string action)
    {
        // Only these three actions touch files; report-only, opening settings and disabling a
        // startup entry all return false, as does any unknown action string.
        return action == Quarantine || action == Recycle || action == DeleteAfterQuarantine;
    }
}

/// <summary>One per-platform path template.</summary>
public sealed record PathTemplate(string Platform, string Template);

/// <summary>One target. Root may contain substitution variables.</summary>
public sealed record RuleTarget(
    string Root,
    IReadOnlyList<string> Include,
    IReadOnlyList<string> Exclude,
    bool Recursive,
    double? MinAgeHours,
    long? MinSizeBytes);

/// <summary>One compiled rule.</summary>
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
    /// <summary>Whether the rule may be handed to the executor: a destructive action plus an actionable risk.</summary>
    public bool IsActionable => Risk.IsActionable() && RuleActions.IsFileDestructive(Action);
}

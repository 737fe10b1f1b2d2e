namespace TalbeLio.Core.Model;

/// <summary>
/// One cleanable object, as the rule pipeline emits it. Platform-neutral and pure.
/// </summary>
public sealed record Finding(
    string RuleId,
    string Category,
    Risk Risk,
    string Action,              // Delete | Rename | Skip
    bool Recoverable,
    string I18nKey,
    string Evidence,
    string RegenerationCost,
    IReadOnlyList<string> Requires,
    FileSnapshot File)
{
    /// <summary>Process images associated with this file; empty by default.</summary>
    public IReadOnlyList<string> ProcessNames { get; init; } = Array.Empty<string>();

    /// <summary>Rules that delete the user's OWN recreatable content. Stripped of Safe preselection
    /// and Safe unattended so a scheduled run never silently empties it.</summary>
    public bool UserMedia { get; init; }

    /// <summary>
    /// All three conditions must hold. UserMedia overrides even a risk level that is both
    /// preselected and actionable.
    /// </summary>
    public bool PreselectedByDefault =>
        RiskExtensions.IsPreselected(Risk) && RiskExtensions.IsActionable(Risk) && !UserMedia;

    /// <summary>
    /// UserMedia blocks unattended runs regardless of risk, so scheduled cleanups never act on the
    /// user's own content.
    /// </summary>
    public bool AllowsUnattended =>
        RiskExtensions.AllowsUnattended(Risk) && !UserMedia;
}

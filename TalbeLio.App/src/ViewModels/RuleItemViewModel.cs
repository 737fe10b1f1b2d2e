/*
 * Builds display state for one rule's findings, plus a separately confirmable row for each
 * user-media finding. The constructor splits the findings by UserMedia. The rest form
 * RuleFindings, which drive whole-rule selection, sample paths, RuleBytes and NeedsAdmin. Media
 * findings become rows whose IsConfirmed flags feed ConfirmedMedia. Rule metadata is read from the
 * first finding alone.
 */
using System.Collections.ObjectModel;
using TalbeLio.App.Services;
using TalbeLio.Core.Model;
using TalbeLio.Core.Rules;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalbeLio.App.ViewModels;

/// <summary>A user-media finding that gets its own checkbox; it is only
/// cleaned once the user confirms it.</summary>
public sealed partial class UserMediaItemViewModel(Finding finding) : ObservableObject
{
    public Finding Finding { get; } = finding;
    public string Path => Finding.File.Path;
    public string FileName => System.IO.Path.GetFileName(Finding.File.Path);
    /// <summary>
    /// Formatted once from the finding's reclaimable bytes at construction.
    /// </summary>
    public string SizeText { get; } = L.Bytes(finding.File.ReclaimableBytes);
    public string AutomationName => $"{FileName}, {SizeText}, {Path}";
    [ObservableProperty] private bool _isConfirmed;
}

/// <summary>One rule + its findings. User-media findings are split off from
/// the rule's findings and confirmed one by one.</summary>
public sealed partial class RuleItemViewModel : ObservableObject
{
    /// <summary>
    /// The findings list must be non-empty, since findings[0] is read. Rule id, risk, texts,
    /// recoverability, evidence and action are all taken from that first finding.
    /// </summary>
    public RuleItemViewModel(IReadOnlyList<Finding> findings)
    {
        Findings = findings;
        RuleFindings = [.. findings.Where(x => !x.UserMedia)];
        MediaItems = new ObservableCollection<UserMediaItemViewModel>(findings.Where(x => x.UserMedia).Select(x => new UserMediaItemViewModel(x)));
        var first = findings[0];
        RuleId = first.RuleId;
        Risk = first.Risk;
        Title = Text(first.I18nKey, "title", first.RuleId);
        Why = Text(first.I18nKey, "why", string.Empty);
        Impact = Text(first.I18nKey, "impact", string.Empty);
        RecoverableText = first.Recoverable ? L.Get("app.review.recoverable") : L.Get("app.review.notRecoverable");
        IsRecoverable = first.Recoverable;
        Evidence = first.Evidence;
        // Bytes counts every finding, while RuleBytes leaves out media. For example, rule findings
        // of 100 and 50 plus a media finding of 30 give Bytes 180 and RuleBytes 150.
        Bytes = findings.Sum(x => x.File.ReclaimableBytes);
        RuleBytes = RuleFindings.Sum(x => x.File.ReclaimableBytes);
        SizeText = L.Bytes(Bytes);
        CountText = L.Format("winapp.history.items", ("count", findings.Count));
        SamplePaths = [.. RuleFindings.Take(5).Select(x => x.File.Path)];
        IsActionable = Risk.IsActionable() && RuleActions.IsFileDestructive(first.Action);
        // A rule whose findings are all user media can be actionable yet not rule-selectable; its
        // bytes are then chosen only through the media checkboxes.
        IsRuleSelectable = IsActionable && RuleFindings.Count > 0;
        NeedsAdmin = RuleFindings.Any(AppServices.NeedsHelper);
        MediaNoteText = MediaItems.Count == 0 ? string.Empty : L.Format("winapp.review.userMediaNote", ("count", MediaItems.Count));
        // Assigning the backing field avoids raising PropertyChanged during construction.
        // Preselection requires both the risk's IsPreselected and rule selectability.
        _isSelected = Risk.IsPreselected() && IsRuleSelectable;
    }

    public IReadOnlyList<Finding> Findings { get; }
    /// <summary>The findings the bulk review handles. User-media paths are
    /// guarded away from it and reviewed individually.</summary>
    public IReadOnlyList<Finding> RuleFindings { get; }
    public ObservableCollection<UserMediaItemViewModel> MediaItems { get; }
    public bool HasMediaItems => MediaItems.Count > 0;
    public bool HasSamples => SamplePaths.Count > 0;
    public string MediaNoteText { get; }
    /// <summary>A guarded rule selects its bytes through the individual
    /// checkboxes; there is no whole-rule switch to flip.</summary>
    public bool IsRuleSelectable { get; }
    public long RuleBytes { get; }
    /// <summary>
    /// A non-actionable rule yields nothing here, even if a media checkbox was ticked.
    /// </summary>
    public IEnumerable<Finding> ConfirmedMedia => IsActionable
        ? MediaItems.Where(m => m.IsConfirmed).Select(m => m.Finding)
        : [];
    public string RuleId { get; }
    public Risk Risk { get; }
    public string Title { get; }
    public string Why { get; }
    public string Impact { get; }
    public string RecoverableText { get; }
    public bool IsRecoverable { get; }
    public string Evidence { get; }

    /// <summary>
    /// Only an absolute https URI is accepted. Any other evidence string, such as http or a
    /// relative path, gives null and HasEvidence false.
    /// </summary>
    public Uri? EvidenceUri =>
        Uri.TryCreate(Evidence, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps ? uri : null;
    public bool HasEvidence => EvidenceUri is not null;
    [ObservableProperty] private bool _isSelected;
    public long Bytes { get; }
    public string SizeText { get; }
    public string CountText { get; }
    public IReadOnlyList<string> SamplePaths { get; }
    public bool IsActionable { get; }
    public bool NeedsAdmin { get; }
    public string AutomationName => $"{Title}, {L.Get("app.risk." + Risk.ToWire() + ".label")}, {CountText}, {SizeText}";

    /// <summary>
    /// Keys starting with "winapp." get the field appended as they are; others are prefixed with
    /// "rules.". For example, "tmp" and "why" give "rules.tmp.why". If L.Get returns the key
    /// itself, the fallback is used: the rule id for the title, or empty otherwise.
    /// </summary>
    private static string Text(string i18nKey, string field, string fallback)
    {
        var key = i18nKey.StartsWith("winapp.", StringComparison.Ordinal)
            ? $"{i18nKey}.{field}" : $"rules.{i18nKey}.{field}";
        var value = L.Get(key);
        return value == key ? fallback : value;
    }
}

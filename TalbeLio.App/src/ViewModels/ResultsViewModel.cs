/*
 * Presents the last scan's findings as risk groups of rule items, tracks the selection, and runs
 * the clean with its receipt and undo. Rebuild regroups the remembered findings and hooks every
 * rule and media item to UpdateSelection, which recomputes the count, size, summary and admin
 * hint. CleanAsync can make a restore point first. It then quarantines helper-free findings and
 * confirmed media in process, sends the rest to the elevated helper in one call, forgets the moved
 * paths and rebuilds. Only the in-process run records a receipt and an undo id, and UndoLastAsync
 * rolls that run back. IsCleaning gates both clean and undo.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using TalbeLio.App.Services;
using TalbeLio.Core.Elevation;
using TalbeLio.Core.Model;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Windows.Platform.Shell;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Controls;

namespace TalbeLio.App.ViewModels;

/// <summary>
/// Review and clean: the last scan's findings grouped by risk, the user's selection, and the
/// clean with its receipt and undo.
/// </summary>
public sealed partial class ResultsViewModel : ObservableObject
{
    private readonly AppServices _services = AppServices.Current;
    /// <summary>
    /// Operation id of the in-process quarantine run; the helper's moves get none.
    /// </summary>
    private string? _lastOperationId;

    /// <summary>Rebuilt in place, so the page's one-time binding keeps seeing the same list.</summary>
    public ObservableCollection<RiskGroup> Groups { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGroups))] private bool _isEmpty;
    [ObservableProperty] private string _selectedSizeText = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] private bool _selectionNeedsAdmin;
    [ObservableProperty] private bool _createRestorePointFirst;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasResultMessage))] private string? _resultText;
    [ObservableProperty] private InfoBarSeverity _resultSeverity;
    [ObservableProperty] private bool _hasReceipt;
    [ObservableProperty] private string _receiptSummary = string.Empty;
    [ObservableProperty] private string _receiptStatus = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UndoLastCommand))] private bool _canUndoLast;
    /// <summary>
    /// Cleaning state re-queries both commands and CanCleanNow, so nothing starts during a clean.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCleanNow)),
        NotifyCanExecuteChangedFor(nameof(CleanCommand), nameof(UndoLastCommand))]
    private bool _isCleaning;
    /// <summary>
    /// Plain field, not observable; UpdateSelection raises CanCleanNow itself after changing it.
    /// </summary>
    private int _selectedCount;

    public bool HasGroups => !IsEmpty;
    public bool HasResultMessage => !string.IsNullOrEmpty(ResultText);
    public bool CanCleanNow => !IsCleaning && _selectedCount > 0;
    /// <summary>Read when the confirmation opens, so a change in Settings applies at once.</summary>
    public bool SuggestRestorePoint => _services.Settings.Current.OfferRestorePoint;

    public ResultsViewModel()
    {
        // The last receipt is shown at once, even before any clean on this page.
        Rebuild();
        ShowReceipt();
    }

    /// <summary>
    /// Flattens the groups; each RiskGroup enumerates its rule items.
    /// </summary>
    private IEnumerable<RuleItemViewModel> Rules => Groups.SelectMany(g => g);

    /// <summary>One group per risk in Safe, Review, Caution, Info order; empty groups are left out.
    /// After a clean the page is not emptied, so its result, receipt and undo stay in view even when
    /// the clean took the last group.</summary>
    private void Rebuild(bool afterClean = false)
    {
        Groups.Clear();
        // Ordinal grouping keeps rule ids that differ only in case apart; each rule id becomes one
        // rule item.
        var rules = _services.LastFindings
            .GroupBy(f => f.RuleId, StringComparer.Ordinal)
            .Select(g => new RuleItemViewModel(g.ToList()))
            .ToList();
        foreach (var risk in new[] { Risk.Safe, Risk.Review, Risk.Caution, Risk.Info })
        {
            // Largest rules first within a risk.
            var items = rules.Where(r => r.Risk == risk).OrderByDescending(r => r.Bytes).ToList();
            if (items.Count == 0) continue;
            foreach (var item in items)
            {
                // Hooked anew on each rebuild; the rule items are new objects each time, so no
                // item is hooked twice.
                item.PropertyChanged += (_, _) => UpdateSelection();
                foreach (var media in item.MediaItems) media.PropertyChanged += (_, _) => UpdateSelection();
            }
            Groups.Add(new RiskGroup(risk, items));
        }
        // When a clean removes every finding, Groups is empty but afterClean keeps IsEmpty false,
        // so the result and undo stay visible.
        IsEmpty = Groups.Count == 0 && !afterClean;
        UpdateSelection();
    }

    /// <summary>
    /// Only selected rules that can be selected contribute. Media enter separately, through
    /// confirmation, whatever the rule's own selection.
    /// </summary>
    private List<Finding> SelectedRuleFindings() =>
        Rules.Where(r => r.IsSelected && r.IsRuleSelectable).SelectMany(r => r.RuleFindings).ToList();

    private List<Finding> ConfirmedMedia() => Rules.SelectMany(r => r.ConfirmedMedia).ToList();

    private void UpdateSelection()
    {
        var selected = SelectedRuleFindings().Concat(ConfirmedMedia()).ToList();
        _selectedCount = selected.Count;
        var sizeText = L.Bytes(selected.Sum(f => f.File.ReclaimableBytes));
        SelectedSizeText = sizeText;
        Summary = L.Format("winapp.review.summary", ("count", selected.Count), ("size", sizeText));
        // Any selected rule that needs admin rights shows the hint.
        SelectionNeedsAdmin = Rules.Any(r => r.IsSelected && r.NeedsAdmin);
        // Needed because _selectedCount raises no notification of its own.
        OnPropertyChanged(nameof(CanCleanNow));
        CleanCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void SelectSafeOnly()
    {
        foreach (var rule in Rules)
        {
            // Each assignment fires UpdateSelection through the hooked handlers. Confirmed media
            // are always reset.
            rule.IsSelected = rule.Risk.IsPreselected() && rule.IsRuleSelectable;
            foreach (var media in rule.MediaItems) media.IsConfirmed = false;
        }
    }

    [RelayCommand]
    private void ClearSelection()
    {
        foreach (var rule in Rules)
        {
            rule.IsSelected = false;
            foreach (var media in rule.MediaItems) media.IsConfirmed = false;
        }
    }

    private bool CanClean() => CanCleanNow;

    /// <summary>
    /// Restore point first when asked; then the in-process quarantine for everything that needs no
    /// helper, one helper round trip for the administrator findings, a receipt for the quarantine
    /// run, and the moved paths dropped from the remembered findings.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClean))]
    private async Task CleanAsync()
    {
        IsCleaning = true;
        var notes = new List<string>();
        var warning = false;
        try
        {
            // A restore point that is not created does not stop the clean; it only adds a note and
            // the warning.
            if (CreateRestorePointFirst)
            {
                var point = await _services.CreateRestorePointAsync(CancellationToken.None);
                notes.Add(AppServices.RestorePointText(point));
                warning |= point != RestorePointStatus.Created;
            }

            var ruleSelected = SelectedRuleFindings();
            var media = ConfirmedMedia();
            var all = ruleSelected.Concat(media).ToList();
            // Only rule findings are split by helper need; confirmed media always go to the
            // in-process run.
            var local = ruleSelected.Where(f => !AppServices.NeedsHelper(f)).ToList();
            var admin = ruleSelected.Where(AppServices.NeedsHelper).ToList();
            var moved = new List<string>();
            long bytes = 0;

            if (local.Count > 0 || media.Count > 0)
            {
                try
                {
                    var result = await _services.CleanAsync(local, media, CancellationToken.None);
                    // Only items with the Quarantined outcome count as moved.
                    moved.AddRange(result.Items.Where(i => i.Outcome == ItemOutcome.Quarantined).Select(i => i.Path));
                    bytes += result.Bytes;
                    if (result.Moved > 0) _lastOperationId = result.OperationId;
                    // The receipt is given all selected findings, including the ones left for the
                    // helper.
                    _services.RecordReceipt(result, all);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    notes.Add(L.Get("winapp.clean.failed"));
                    warning = true;
                }
            }

            if (admin.Count > 0)
            {
                var (elevated, error) = await CleanElevatedAsync(admin);
                if (elevated is not null)
                {
                    // Case-insensitive matching ties helper paths to findings, and it also
                    // collapses duplicates.
                    var done = new HashSet<string>(elevated.MovedPaths, StringComparer.OrdinalIgnoreCase);
                    moved.AddRange(done);
                    // The helper reports only paths, so the freed bytes are summed from the
                    // findings whose paths it moved.
                    bytes += admin.Where(f => done.Contains(f.File.Path)).Sum(f => f.File.ReclaimableBytes);
                    warning |= elevated.Errors.Count > 0;
                }
                if (error is not null)
                {
                    notes.Add(error);
                    warning = true;
                }
            }

            // For example, 10 findings selected and 7 moved leaves 3 skipped, which raises the
            // warning.
            var skipped = all.Count - moved.Count;
            // Inserted first, so the moved count leads before any restore point or failure note.
            notes.Insert(0, L.Format("winapp.clean.result", ("count", moved.Count), ("size", L.Bytes(bytes))));
            if (skipped > 0)
            {
                notes.Add(L.Format("winapp.clean.skipped", ("count", skipped)));
                warning = true;
            }

            // Forgotten before Rebuild, so the regrouped findings no longer contain the moved
            // files.
            _services.Forget(moved);
            Rebuild(afterClean: true);
            ShowReceipt();
            // CanUndoLast follows the id, which the helper part never sets.
            CanUndoLast = _lastOperationId is not null;
            SetResult(string.Join(" ", notes), warning ? InfoBarSeverity.Warning : InfoBarSeverity.Success);
        }
        finally
        {
            IsCleaning = false;
        }
    }

    /// <summary>The helper's result, or null with the message for a declined, missing or failed
    /// helper.</summary>
    private async Task<(ElevatedCleanResult? Result, string? Error)> CleanElevatedAsync(List<Finding> admin)
    {
        try
        {
            var result = await _services.CleanElevatedAsync(admin, CancellationToken.None);
            // A null result from the helper call counts as a declined elevation.
            return result is null ? (null, L.Get("winapp.elevation.declined")) : (result, null);
        }
        catch (FileNotFoundException)
        {
            return (null, L.Get("winapp.elevation.helperMissing"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or HelperProtocolException or OperationCanceledException
            or System.ComponentModel.Win32Exception)
        {
            return (null, L.Get("winapp.elevation.failed"));
        }
    }

    private void ShowReceipt()
    {
        var receipt = _services.LastReceipt;
        HasReceipt = receipt is not null;
        if (receipt is null) return;
        ReceiptSummary = L.Format("winapp.receipt.summary",
            ("seq", receipt.Seq), ("hash", receipt.Hash[..Math.Min(12, receipt.Hash.Length)]));
        ReceiptStatus = receipt.Signature is null
            ? L.Get("winapp.receipt.unsigned") : L.Get("winapp.receipt.signed");
    }

    [RelayCommand]
    private void CopyReceipt()
    {
        if (_services.LastReceipt is not { } receipt) return;
        var pkg = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        // The receipt's Canonical text is what goes to the clipboard.
        pkg.SetText(receipt.Canonical);
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
        SetResult(L.Get("winapp.receipt.copied"), InfoBarSeverity.Success);
    }

    /// <summary>Reveals the receipt chain file in Explorer.</summary>
    [RelayCommand]
    private void OpenReceipt() => ShellActions.ShowInExplorer(_services.Receipts.ChainPath);

    private bool CanUndo() => CanUndoLast && !IsCleaning;

    /// <summary>Rolls back the quarantine run of the last clean on this page.</summary>
    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task UndoLastAsync()
    {
        if (_services.Quarantine is not { } quarantine || _lastOperationId is not { } id) return;
        IsCleaning = true;
        try
        {
            // Rollback runs off the UI thread. The id is dropped whether or not the rollback was
            // complete.
            var result = await Task.Run(() => quarantine.Rollback(id));
            _lastOperationId = null;
            CanUndoLast = false;
            SetResult(result.Complete
                ? L.Format("app.undo.restored", ("count", result.Items.Count))
                : L.Get("app.undo.partial"), result.Complete ? InfoBarSeverity.Success : InfoBarSeverity.Warning);
        }
        finally
        {
            IsCleaning = false;
        }
    }

    [RelayCommand]
    private async Task ExportReportAsync()
    {
        try
        {
            var name = await ReportSaver.ExportAsync(MainWindow.Instance);
            // A null name gets no message.
            if (name != null) SetResult(L.Format("winapp.report.saved", ("name", name)), InfoBarSeverity.Success);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
        {
            SetResult(L.Get("winapp.report.failed"), InfoBarSeverity.Error);
        }
    }

    private void SetResult(string text, InfoBarSeverity severity)
    {
        // Severity is set before the text, so the bar never shows new text with the old severity.
        ResultSeverity = severity;
        ResultText = text;
    }
}

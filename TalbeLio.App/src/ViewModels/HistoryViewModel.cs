/*
 * Builds the two history lists on the page and lets the user undo a run: user-space runs come from
 * the local quarantine, and administrator runs come from a list kept in settings. Load rebuilds
 * the user list and then calls LoadAdmin. Undoing a user run calls Rollback on a worker thread and
 * reloads everything. Undoing an administrator run, and the manual check, go through AppServices
 * and then rebuild only the administrator list. Both commands share IsBusy, which disables both
 * while either runs, and both report through SetMessage.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalbeLio.App.Services;
using TalbeLio.Core.Elevation;
using TalbeLio.Engine.Cleanup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalbeLio.App.ViewModels;

/// <summary>One past run with its rollback state (ADR-0033). <paramref name="IsAdmin"/> divides
/// user-space operations (the standard quarantine) from administrator operations (quarantine
/// retained by the helper — ADR-0030).</summary>
public sealed record OperationItem(string OperationId, string When, string Status, string Detail,
    bool CanUndo, bool IsAdmin, bool IsRolledBack)
{
    /// <summary>
    /// Appends the run's time to the localized undo label, so each row's undo button has an
    /// accessible name that includes its own time.
    /// </summary>
    public string UndoAutomationName => L.Get("app.undo.button") + ": " + When;
}

/// <summary>The recent operations and their rollback (ADR-0037).</summary>
public sealed partial class HistoryViewModel : ObservableObject
{
    /// <summary>
    /// The field initializer reads AppServices.Current once, when the view model is constructed.
    /// </summary>
    private readonly AppServices _services = AppServices.Current;

    public ObservableCollection<OperationItem> Operations { get; } = new();
    /// <summary>The retained list of the administrator operations from the helper.</summary>
    public ObservableCollection<OperationItem> AdminOperations { get; } = new();

    /// <summary>
    /// HasMessage is derived from Message, so a change to Message also raises HasMessage.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))]
    private string? _message;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MessageSeverity))]
    private bool _messageIsWarning;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowAdminNone))] private bool _isAdminEmpty;
    [ObservableProperty] private string _adminStatusText = string.Empty;
    /// <summary>
    /// Each change to IsBusy makes both commands re-query CanAct or CanCheckAdmin, so neither can
    /// start while the other is running.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckAdminCommand),
        nameof(UndoCommand))] private bool _isBusy;

    public Microsoft.UI.Xaml.Controls.InfoBarSeverity MessageSeverity =>
        MessageIsWarning ? Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning
            : Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success;

    public bool HasMessage => !string.IsNullOrEmpty(Message);

    /// <summary>Whether the elevation helper is present.</summary>
    public bool HelperAvailable { get; } = AppServices.HelperAvailable;

    /// <summary>The "no administrator operations" note shows only while the helper is
    /// available.</summary>
    public bool ShowAdminNone => IsAdminEmpty && HelperAvailable;

    /// <summary>
    /// Both lists are filled at construction. Load does not call the helper-facing
    /// RefreshAdminOperationsAsync or RollbackAdminOperationsAsync methods.
    /// </summary>
    public HistoryViewModel()
    {
        Load();
    }

    public void Load()
    {
        // Clearing first lets Load run again after an undo and rebuild the list instead of
        // appending to it.
        Operations.Clear();
        // The retention value sets the expiry shown on undoable runs. For example, a run started 1
        // March with a retention of 30 days shows 31 March in the local short date format.
        int retention = _services.Settings.Current.QuarantineRetentionDays;
        var quarantine = _services.Quarantine;
        // With no quarantine, the user list stays empty and IsEmpty becomes true, but the
        // administrator list is still loaded.
        if (quarantine is not null)
        {
            foreach (var op in quarantine.ListOperations())
            {
                var report = op.ToReport();
                // A run can be undone only while at least one of its items is still in the Moved
                // state.
                bool undoable = op.Items.Values.Any(i => i.State == ItemState.Moved);
                string detail = L.Format("app.history.freed", ("size", L.Bytes(report.Bytes)))
                    + " · " + L.Format("winapp.history.items", ("count", report.ItemCount));
                if (undoable)
                    detail += " · " + L.Format("app.undo.expires",
                        ("date", op.StartedAt.AddDays(retention).ToLocalTime().ToString("d")));
                // User runs pass IsAdmin as false. The rolled-back flag comes from the literal
                // status "rolled-back".
                Operations.Add(new OperationItem(op.OperationId, op.StartedAt.ToLocalTime().ToString("g"),
                    StatusText(report.Status), detail, undoable, false, report.Status == "rolled-back"));
            }
        }
        IsEmpty = Operations.Count == 0;
        LoadAdmin();
    }

    /// <summary>The retained list shown from the last administrator check — shown without
    /// contacting the helper.</summary>
    private void LoadAdmin()
    {
        AdminOperations.Clear();
        var settings = _services.Settings.Current;
        foreach (var summary in settings.AdminOperations)
        {
            // StartedAt is stored as text. If it does not parse, the raw string is shown
            // unchanged.
            string when = DateTimeOffset.TryParse(summary.StartedAt, out var parsed)
                ? parsed.ToLocalTime().ToString("g")
                : summary.StartedAt;
            string detail = L.Format("app.history.freed", ("size", L.Bytes(summary.Bytes)))
                + " · " + L.Format("winapp.history.items", ("count", summary.ItemCount));
            // Undo is offered only when the summary reports more than zero restorable items.
            AdminOperations.Add(new OperationItem(summary.OperationId, when,
                StatusText(summary.Status), detail, summary.Restorable > 0, true,
                summary.Status == "rolled-back"));
        }
        IsAdminEmpty = AdminOperations.Count == 0;
        OnPropertyChanged(nameof(ShowAdminNone));

        // This picks one of three texts: the helper-missing note when there is no helper, the last
        // check time when a check has been recorded, or otherwise the not-checked note.
        AdminStatusText = HelperAvailable
            ? settings.AdminOperationsCheckedAt is { } checkedAt
                ? L.Format("winapp.history.adminLastChecked",
                    ("time", checkedAt.ToLocalTime().ToString("g")))
                : L.Get("winapp.history.adminNotChecked")
            : L.Get("winapp.elevation.helperMissing");
    }

    /// <summary>
    /// Any status other than the three listed maps to the failed text.
    /// </summary>
    private static string StatusText(string status) => status switch
    {
        "completed" => L.Get("app.history.status.completed"),
        "partial" => L.Get("app.history.status.partial"),
        "rolled-back" => L.Get("app.history.status.rolledBack"),
        _ => L.Get("app.history.status.failed"),
    };

    private bool CanAct() => !IsBusy;

    private bool CanCheckAdmin() => !IsBusy && HelperAvailable;

    /// <summary>Undo a run (ADR-0033); administrator runs are handed to the helper.</summary>
    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task UndoAsync(OperationItem item)
    {
        IsBusy = true;
        try
        {
            // The early return still passes through the finally block, so IsBusy is cleared on the
            // administrator path too.
            if (item.IsAdmin)
            {
                await UndoAdminAsync(item);
                return;
            }

            var quarantine = _services.Quarantine;
            // With no quarantine, this returns silently, with no message and no reload.
            if (quarantine is null) return;
            // Task.Run keeps the rollback off the UI thread. The await then resumes on the UI
            // context before the message and collections are touched.
            var result = await Task.Run(() => quarantine.Rollback(item.OperationId));
            SetMessage(result.Complete
                ? L.Format("app.undo.restored", ("count", result.Items.Count))
                : L.Get("app.undo.partial"), !result.Complete);
            // Reloading picks up items that are no longer in the Moved state, so their rows lose
            // the undo option.
            Load();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Restore an administrator operation from quarantine (ADR-0030) through the
    /// helper.</summary>
    private async Task UndoAdminAsync(OperationItem item)
    {
        try
        {
            var response = await _services.RollbackAdminOperationAsync(
                item.OperationId, System.Threading.CancellationToken.None);
            // A null response is reported as the user declining elevation.
            if (response is null)
            {
                SetMessage(L.Get("winapp.elevation.declined"), true);
            }
            else if (response.Ok)
                SetMessage(response.Status == "restored"
                    ? L.Format("app.undo.restored", ("count", response.Items?.Count ?? 0))
                    : L.Get("app.undo.partial"), response.Status != "restored");
            else
                SetMessage(L.Get("winapp.elevation.failed"), true);
        }
        catch (FileNotFoundException)
        {
            // A FileNotFoundException is reported as the helper being missing.
            SetMessage(L.Get("winapp.elevation.helperMissing"), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or HelperProtocolException or OperationCanceledException or ArgumentException
            or Win32Exception)
        {
            // Only the listed exception types become a failure message. Any other exception
            // propagates to UndoAsync, which still clears IsBusy.
            SetMessage(L.Get("winapp.elevation.failed"), true);
        }
        // The administrator list is rebuilt after any handled outcome, but the user list is not
        // reloaded.
        LoadAdmin();
    }

    /// <summary>The manual helper check (ADR-0037): refreshes the retained list of administrator
    /// operations. Explicit — never on the page navigation or on launch.</summary>
    [RelayCommand(CanExecute = nameof(CanCheckAdmin))]
    private async Task CheckAdminAsync()
    {
        IsBusy = true;
        try
        {
            // On success, any earlier message is cleared. This list of caught exceptions, unlike
            // the one in UndoAdminAsync, leaves out ArgumentException.
            var response = await _services.RefreshAdminOperationsAsync(
                System.Threading.CancellationToken.None);
            if (response is null)
                SetMessage(L.Get("winapp.elevation.declined"), true);
            else
                Message = null;
        }
        catch (FileNotFoundException)
        {
            SetMessage(L.Get("winapp.elevation.helperMissing"), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or HelperProtocolException or OperationCanceledException
            or Win32Exception)
        {
            SetMessage(L.Get("winapp.elevation.failed"), true);
        }
        finally
        {
            IsBusy = false;
            // Rebuilding inside finally refreshes the administrator list and its status text
            // whether the check succeeded or failed.
            LoadAdmin();
        }
    }

    private void SetMessage(string text, bool warning)
    {
        // The severity is set before the text, so it is already correct when the Message change
        // raises HasMessage.
        MessageIsWarning = warning;
        Message = text;
    }
}

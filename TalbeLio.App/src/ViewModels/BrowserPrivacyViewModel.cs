/*
 * Lists browser profiles with their clearable privacy items and clears the chosen ones.
 * RefreshAsync detects and measures profiles off the UI thread, checks once per browser whether it
 * is running, and rebuilds Profiles. Each item view model starts selected only when it is
 * actionable and its risk is preselected. ClearSelectedAsync turns the selected actionable items
 * into clear requests for the quarantine service and remembers the run's id, which UndoAsync rolls
 * back; both end by refreshing. IsBusy gates all three commands, and SetMessage feeds the single
 * message bar.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using TalbeLio.App.Services;
using TalbeLio.Core.Model;
using TalbeLio.Engine.Browsers;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Controls;

namespace TalbeLio.App.ViewModels;

/// <summary>One clearable kind (cache, cookies, history) of one profile.</summary>
public sealed partial class PrivacyItemViewModel : ObservableObject
{
    public PrivacyItemViewModel(PrivacyItem item)
    {
        Item = item;
        // Kind's text, lowercased, forms the localization keys, so a History kind reads
        // winapp.browsers.history.title.
        var kind = item.Kind.ToString().ToLowerInvariant();
        // The same winapp.browsers.<kind> key the engine gives the item's findings.
        Title = L.Get($"winapp.browsers.{kind}.title");
        Impact = L.Get($"winapp.browsers.{kind}.impact");
        // Firefox keeps history and bookmarks in one database, so its History books no files and
        // says why instead.
        Note = item.SharedWithBookmarks ? L.Get("winapp.browsers.sharedWithBookmarks") : string.Empty;
        Size = L.Bytes(item.Bytes);
        // An item with no files can never be cleared, such as a history that shares its database
        // with bookmarks, and neither can one whose risk is not actionable.
        IsActionable = item.Files.Count > 0 && item.Risk.IsActionable();
        // Set through the field, so construction raises no change notification; a non-actionable
        // item is never preselected.
        _isSelected = IsActionable && item.Risk.IsPreselected();
    }

    public PrivacyItem Item { get; }
    public string Title { get; }
    public string Impact { get; }
    public string Note { get; }
    public bool HasNote => Note.Length > 0;
    public string Size { get; }
    public string RiskWire => Item.Risk.ToWire();
    public bool IsActionable { get; }
    public string AutomationName => $"{Title}, {HomeViewModel.RiskLabel(Item.Risk)}, {Size}";
    [ObservableProperty] private bool _isSelected;
}

/// <summary>One browser profile with its measured items.</summary>
public sealed class BrowserProfileViewModel(BrowserProfile profile, IReadOnlyList<PrivacyItem> items, bool isRunning)
{
    public BrowserProfile Profile { get; } = profile;
    public string Title { get; } = $"{profile.Browser.DisplayName} · {profile.Name}";
    /// <summary>
    /// The total counts every item, including ones that cannot be cleared.
    /// </summary>
    public string Total { get; } = L.Bytes(items.Sum(i => i.Bytes));
    public bool IsRunning { get; } = isRunning;
    public string RunningText { get; } = L.Format("winapp.browsers.running", ("browser", profile.Browser.DisplayName));
    /// <summary>
    /// Wrapped once here; the list stays fixed for the profile's lifetime.
    /// </summary>
    public IReadOnlyList<PrivacyItemViewModel> Items { get; } = [.. items.Select(i => new PrivacyItemViewModel(i))];
    public string OpenClearPageText { get; } = L.Format("winapp.browsers.openClearPage", ("browser", profile.Browser.DisplayName));
}

/// <summary>
/// Browser privacy: profiles found under the user's folders, measured by fixed safe paths, and
/// cleared by quarantining the selected items' files (undo is the operation's rollback).
/// </summary>
public sealed partial class BrowserPrivacyViewModel : ObservableObject
{
    private readonly AppServices _services = AppServices.Current;
    /// <summary>
    /// Id of the last quarantine run that moved at least one file; it is cleared by a completed
    /// undo call.
    /// </summary>
    private string? _lastOperationId;

    public ObservableCollection<BrowserProfileViewModel> Profiles { get; } = [];

    [ObservableProperty] private bool _isEmpty;
    /// <summary>
    /// Busy changes re-query CanExecute on every command, so none can start while another runs.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle)), NotifyCanExecuteChangedFor(
        nameof(RefreshCommand), nameof(ClearSelectedCommand), nameof(UndoCommand))]
    private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))] private string? _message;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MessageSeverity))] private bool _messageIsWarning;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UndoCommand))] private bool _canUndo;

    public bool IsIdle => !IsBusy;
    public bool HasMessage => !string.IsNullOrEmpty(Message);
    public InfoBarSeverity MessageSeverity => MessageIsWarning ? InfoBarSeverity.Warning : InfoBarSeverity.Success;

    public BrowserPrivacyViewModel()
    {
        // The first load starts without being awaited. RefreshAsync sets IsBusy itself and turns
        // IO and access failures into a message.
        _ = RefreshAsync();
    }

    private bool CanRefresh() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            var tokens = _services.Tokens;
            // Detection, measuring and the process check touch the disk, so they run off the UI
            // thread.
            var found = await Task.Run(() =>
            {
                var fs = new PhysicalFileSystem();
                var probe = new DefaultProcessProbe();
                var profiles = BrowserPrivacy.DetectProfiles(fs, tokens);
                // One process check per browser, shared by all of its profiles.
                var running = profiles.Select(p => p.Browser.ProcessName).Distinct()
                    .ToDictionary(name => name, name => probe.AnyRunning([name]));
                return profiles
                    .Select(p => (Profile: p, Items: BrowserPrivacy.Measure(fs, p), Running: running[p.Browser.ProcessName]))
                    .ToList();
            });
            // Reached only after the background work succeeds, so a failed read leaves the
            // previous list in place.
            Profiles.Clear();
            foreach (var (profile, items, running) in found)
            {
                var vm = new BrowserProfileViewModel(profile, items, running);
                // Any change on an item, including its selection, makes the Clear command
                // recompute CanClear.
                foreach (var item in vm.Items) item.PropertyChanged += (_, _) => ClearSelectedCommand.NotifyCanExecuteChanged();
                Profiles.Add(vm);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetMessage(L.Get("winapp.browsers.readFailed"), true);
        }
        finally
        {
            // Computed on success and failure alike, so the empty state matches what Profiles
            // holds.
            IsEmpty = Profiles.Count == 0;
            IsBusy = false;
        }
    }

    /// <summary>
    /// IsActionable is required as well, so a selected flag on an item without files never counts.
    /// </summary>
    private List<PrivacyItemViewModel> Selected() =>
        Profiles.SelectMany(p => p.Items).Where(i => i.IsSelected && i.IsActionable).ToList();

    /// <summary>
    /// Recomputes the whole selection on each query.
    /// </summary>
    private bool CanClear() => !IsBusy && Selected().Count > 0;

    /// <summary>
    /// Quarantines the selected items' files; the engine refuses those of a browser that is
    /// running, which is reported as a warning.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClear))]
    private async Task ClearSelectedAsync()
    {
        if (_services.Quarantine is not { } quarantine)
        {
            // Without a quarantine service nothing is cleared; the pack error is shown when there
            // is one.
            SetMessage(_services.PackError ?? L.Get("winapp.clean.failed"), true);
            return;
        }

        // Taken before IsBusy is set; one item can give several requests.
        var requests = Selected().SelectMany(i => BrowserPrivacy.ClearRequests(i.Item)).ToList();
        IsBusy = true;
        try
        {
            var result = await quarantine.QuarantineAsync(requests, CancellationToken.None);
            // A run that moved nothing keeps the earlier undo target and CanUndo as they were.
            if (result.Moved > 0)
            {
                _lastOperationId = result.OperationId;
                CanUndo = true;
            }
            var text = L.Format("winapp.browsers.cleared", ("count", result.Moved), ("size", L.Bytes(result.Bytes)));
            // A running browser's refusal takes precedence over the skipped count, so at most one
            // extra sentence is added. The warning severity depends only on Skipped.
            if (result.Items.Any(i => i.Detail == "process-running"))
                text += " " + L.Get("winapp.browsers.closeFirst");
            else if (result.Skipped > 0)
                text += " " + L.Format("winapp.clean.skipped", ("count", result.Skipped));
            SetMessage(text, result.Skipped > 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetMessage(L.Get("winapp.clean.failed"), true);
        }
        finally
        {
            IsBusy = false;
        }
        // Runs after the finally has cleared IsBusy. It re-measures the profiles even when the
        // clear failed.
        await RefreshAsync();
    }

    private bool CanUndoNow() => CanUndo && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanUndoNow))]
    private async Task UndoAsync()
    {
        // Returns without a message when there is no service or nothing to undo.
        if (_services.Quarantine is not { } quarantine || _lastOperationId is not { } id) return;
        IsBusy = true;
        try
        {
            // Rollback is synchronous, so it runs off the UI thread. The id is dropped even after
            // a partial rollback, so that run cannot be undone again from here.
            var result = await Task.Run(() => quarantine.Rollback(id));
            _lastOperationId = null;
            CanUndo = false;
            SetMessage(result.Complete
                ? L.Format("app.undo.restored", ("count", result.Items.Count))
                : L.Get("app.undo.partial"), !result.Complete);
        }
        finally
        {
            IsBusy = false;
        }
        await RefreshAsync();
    }

    /// <summary>Opens the browser on its own clear-browsing-data page.</summary>
    public void OpenClearPage(BrowserProfileViewModel profile)
    {
        var browser = profile.Profile.Browser;
        try
        {
            // The shell resolves the browser's executable through its App Paths registration.
            Process.Start(new ProcessStartInfo(browser.ExeName, browser.ClearDataUrl) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            SetMessage(L.Format("winapp.browsers.openFailed", ("browser", browser.DisplayName)), true);
        }
    }

    private void SetMessage(string text, bool warning)
    {
        // Severity is set before the text, so it is already current when the message change is
        // observed.
        MessageIsWarning = warning;
        Message = text;
    }
}

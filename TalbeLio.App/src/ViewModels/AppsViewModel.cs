/*
 * Loads the installed-app inventory off the UI thread, wraps each entry in an AppItem, and
 * rebuilds a filtered, sorted view in Apps whenever the filter or sort changes. When an uninstall
 * starts or finishes at once, the app is kept in Pending. CheckLeftoversAsync then reads the
 * inventory again and stops while the app is still listed. Otherwise it asks LeftoverMatcher for
 * candidate folders under the APPDATA, LOCALAPPDATA and PROGRAMDATA bases and wraps each one with
 * its collected files and a reviewable flag. IsBusy gates refreshing, checking and adding, and
 * SetMessage keeps the info bar text, severity and review link in step.
 */
using System.Collections.ObjectModel;
using TalbeLio.App.Services;
using TalbeLio.Core.Model;
using TalbeLio.Engine.Apps;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.IO;
using TalbeLio.Windows.Platform.Apps;
using TalbeLio.Windows.Platform.Shell;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Controls;

// View model of the Apps page: lists installed apps, starts the uninstall, then looks for leftovers.
// After an uninstall leftovers are only marked, never deleted: they enter review only when the user **explicitly** adds them.
namespace TalbeLio.App.ViewModels;

public sealed partial class AppsViewModel : ObservableObject
{
    /// <summary>
    /// Captured once per view model; tokens, the guard and review intake all come from this
    /// instance.
    /// </summary>
    private readonly AppServices _services = AppServices.Current;
    /// <summary>
    /// Unfiltered inventory that Apply always rebuilds Apps from, so removing an entry here and
    /// calling Apply is how an uninstalled app leaves the list.
    /// </summary>
    private List<AppItem> _all = [];

    public ObservableCollection<AppItem> Apps { get; } = [];
    public ObservableCollection<LeftoverItem> Leftovers { get; } = [];

    public IReadOnlyList<Option> Sorts { get; } =
    [
        new("name", L.Get("winapp.apps.sortName")),
        new("size", L.Get("winapp.apps.sortSize")),
        new("date", L.Get("winapp.apps.sortDate")),
    ];

    [ObservableProperty] private string _filter = string.Empty;
    [ObservableProperty] private Option? _selectedSort;
    [ObservableProperty] private string _countText = string.Empty;
    /// <summary>
    /// Changing IsBusy re-evaluates the CanExecute of these three commands, so their buttons
    /// disable while work runs.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle)), NotifyCanExecuteChangedFor(
        nameof(CheckLeftoversCommand), nameof(AddLeftoversCommand), nameof(RefreshCommand))]
    private bool _isBusy;
    /// <summary>
    /// Setting or clearing Pending re-evaluates whether the leftover check can run.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPending)), NotifyCanExecuteChangedFor(nameof(CheckLeftoversCommand))]
    private AppItem? _pending;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage), nameof(MessageSeverity))]
    private string? _message;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MessageSeverity))]
    private bool _messageIsWarning;
    [ObservableProperty] private string _leftoverTitle = string.Empty;
    [ObservableProperty] private bool _hasLeftovers;
    [ObservableProperty] private bool _showReviewLink;

    public bool IsIdle => !IsBusy;
    public bool HasPending => Pending is not null;
    public bool HasMessage => !string.IsNullOrEmpty(Message);
    public InfoBarSeverity MessageSeverity => MessageIsWarning ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;

    public AppsViewModel()
    {
        // Assigns the backing field, not SelectedSort, so OnSelectedSortChanged does not fire
        // while the list is still empty.
        _selectedSort = Sorts[0];
        // The returned task is discarded, so the constructor returns before the inventory has
        // loaded.
        _ = RefreshAsync();
    }

    partial void OnFilterChanged(string value) => Apply();

    partial void OnSelectedSortChanged(Option? value) => Apply();

    private bool CanRefresh() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            // Enumeration runs on the thread pool; the await resumes on the captured context
            // before _all and Apps are touched.
            var installed = await Task.Run<IReadOnlyList<InstalledApp>>(() => InstalledAppsInventory.Enumerate(true));
            _all = installed.Select(a => new AppItem(a)).ToList();
            Apply();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void Apply()
    {
        IEnumerable<AppItem> items = _all;
        // Trimming means a whitespace-only filter shows every app.
        var f = Filter.Trim();
        if (f.Length > 0)
        {
            items = items.Where(a => a.Name.Contains(f, StringComparison.CurrentCultureIgnoreCase)
                || a.Publisher.Contains(f, StringComparison.CurrentCultureIgnoreCase));
        }
        // Unknown sizes map to -1 and missing dates to DateOnly.MinValue, so those apps sort last
        // under a descending order; a null or unrecognised sort value falls back to name order.
        items = SelectedSort?.Value switch
        {
            "size" => items.OrderByDescending(a => a.App.EstimatedSizeBytes ?? -1L),
            "date" => items.OrderByDescending(a => a.App.InstallDate ?? DateOnly.MinValue),
            _ => items.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase),
        };
        // The same collection instance is cleared and refilled, so bindings to Apps stay attached.
        Apps.Clear();
        foreach (var app in items)
        {
            Apps.Add(app);
        }
        // The count reflects the filtered list, not the whole inventory.
        CountText = L.Format("winapp.apps.count", ("count", Apps.Count));
    }

    // Starts the uninstaller: remembers the app to scan and works out the leftovers once the user comes back.
    public async Task UninstallAsync(AppItem item)
    {
        // Results from an earlier app are cleared before the new uninstall starts.
        Leftovers.Clear();
        HasLeftovers = false;
        var (outcome, handle) = await AppUninstaller.StartAsync(item.App);
        handle?.Dispose(); // We only need "it has started"; the process exits on its own.
        switch (outcome)
        {
            case AppUninstaller.Outcome.Started:
                Pending = item;
                SetMessage(L.Get("winapp.apps.started"), false);
                break;
            case AppUninstaller.Outcome.DoneImmediately:
                // Calls the check directly, which bypasses its CanExecute; Pending is set first
                // because the check reads it.
                Pending = item;
                await CheckLeftoversAsync();
                break;
            // The failure outcomes leave Pending as it was.
            case AppUninstaller.Outcome.NoUninstaller:
                SetMessage(L.Get("winapp.apps.noUninstaller"), true);
                break;
            case AppUninstaller.Outcome.Declined:
                SetMessage(L.Get("winapp.elevation.declined"), true);
                break;
            default:
                SetMessage(L.Get("winapp.apps.failed"), true);
                break;
        }
    }

    [RelayCommand]
    private void OpenInstalledAppsSettings() => AppUninstaller.OpenInstalledAppsSettings();

    private bool CanCheckLeftovers() => !IsBusy && Pending is not null;

    [RelayCommand(CanExecute = nameof(CanCheckLeftovers))]
    private async Task CheckLeftoversAsync()
    {
        // Snapshot so the same app is used for the whole asynchronous run even if Pending changes.
        var item = Pending;
        if (item is null)
        {
            return;
        }
        IsBusy = true;
        try
        {
            // While the install is still there, do not claim it was uninstalled.
            var installed = await Task.Run<IReadOnlyList<InstalledApp>>(() => InstalledAppsInventory.Enumerate(true));
            // Matched by Id; returning here keeps Pending set, so the user can run the check again
            // later.
            if (installed.Any(a => a.Id == item.App.Id))
            {
                SetMessage(L.Format("winapp.apps.stillInstalled", ("name", item.Name)), true);
                return;
            }
            var fs = new PhysicalFileSystem();
            // Only variables present in Tokens become bases; missing ones are skipped rather than
            // given a value.
            var bases = new Dictionary<string, string>();
            foreach (var key in new[] { "APPDATA", "LOCALAPPDATA", "PROGRAMDATA" })
            {
                if (_services.Tokens.TryGetValue(key, out var value))
                {
                    bases[key] = value;
                }
            }
            var guard = _services.Guard;
            // Matching, directory listing and file collection all run off the UI thread; the
            // listing passes only non-link subdirectory names to the matcher.
            List<LeftoverItem> found = await Task.Run(() =>
                LeftoverMatcher.Find(item.App, installed, bases,
                        d => fs.EnumerateDirectory(d).Where(e => e.IsDirectory && !e.IsLink).Select(e => e.Name))
                    .Select(c =>
                    {
                        // Collects at most MaxFilesPerFolder files per folder with no
                        // cancellation, and discards the out value.
                        var files = ManualReview.CollectFiles(fs, c.Path, CancellationToken.None, out _, ManualReview.MaxFilesPerFolder);
                        // With no guard, every leftover is marked not reviewable, so AddLeftovers
                        // will skip it.
                        return new LeftoverItem(c, files, guard is not null && ManualReview.FolderIsReviewable(guard, c.Path));
                    })
                    .ToList());

            Leftovers.Clear();
            foreach (var f in found)
            {
                Leftovers.Add(f);
            }
            HasLeftovers = Leftovers.Count > 0;
            LeftoverTitle = L.Format("winapp.apps.leftoversTitle", ("name", item.Name));
            SetMessage(Leftovers.Count == 0
                ? L.Format("winapp.apps.leftoversNone", ("name", item.Name))
                : L.Get("winapp.apps.leftoversHint"), false);
            // Pending is cleared only after a scan completes, which disables the check command
            // again.
            Pending = null;
            _all.RemoveAll(a => a.App.Id == item.App.Id);
            Apply();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool CanAddLeftovers() => !IsBusy;

    // Adds only the selected, reviewable leftovers to review.
    [RelayCommand(CanExecute = nameof(CanAddLeftovers))]
    private void AddLeftovers()
    {
        var added = 0;
        // Example: with three leftovers, two selected and one of those not reviewable, only one
        // folder's files are sent; added sums the counts AddToReview returns.
        foreach (var left in Leftovers.Where(l => l.IsSelected && l.IsReviewable))
        {
            // Each file becomes a finding tagged "user.leftover", and the folder path is passed
            // alongside it.
            added += _services.AddToReview(left.Files.Select(f => ManualReview.ToFinding(f, "user.leftover")), left.Path);
        }
        SetMessage(L.Format("winapp.diskmap.added", ("count", added)), false);
        // Set after SetMessage because SetMessage always hides the link.
        ShowReviewLink = added > 0;
    }

    public static void ShowInExplorer(LeftoverItem item) => ShellActions.ShowInExplorer(item.Path);

    private void SetMessage(string text, bool warning)
    {
        // Any new message hides the review link, so it shows only right after a successful add.
        ShowReviewLink = false;
        MessageIsWarning = warning;
        Message = text;
    }

}

/*
 * Lists pending winget upgrades and runs the chosen ones one after another. CheckAsync asks the
 * shared WingetClient for upgrades. It adds a publisher matched by name from the installed-apps
 * inventory and rebuilds Items. Each row is subscribed so that ticking or unticking it
 * re-evaluates the update command. UpdateSelectedAsync upgrades a snapshot of the selected,
 * selectable rows in sequence, with per-row progress and status, and ends with a summary message.
 * IsBusy disables both commands while either runs, and Stop sets a flag read between packages and
 * cancels any check in flight.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using TalbeLio.App.Services;
using TalbeLio.Windows.Platform.Apps;
using TalbeLio.Windows.Platform.Shell;
using TalbeLio.Windows.Platform.Updates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Controls;
using WingetUpgrade = TalbeLio.Engine.Updates.WingetUpgrade;

namespace TalbeLio.App.ViewModels;

/// <summary>
/// One row of the update list: a held package with its version change and, when
/// chosen, a progress line and an outcome.
/// </summary>
public sealed partial class UpdateItem : ObservableObject
{
    /// <summary>
    /// Null or empty means no publisher was matched, and PublisherText is then empty.
    /// </summary>
    private readonly string? _publisher;

    public UpdateItem(WingetUpgrade upgrade, string? publisher)
    {
        _publisher = publisher;
        Upgrade = upgrade;
        // A row starts with no status text; it gets one only once an update run reaches it.
        _status = string.Empty;
    }

    public WingetUpgrade Upgrade { get; }

    public string Name => Upgrade.Name;

    public string Id => Upgrade.Id;

    /// <summary>"1.95.2 -> 1.96.3".</summary>
    public string Versions =>
        L.Format("winapp.updates.versionChange",
            ("from", Upgrade.InstalledVersion), ("to", Upgrade.AvailableVersion));

    /// <summary>
    /// A null source shows as a dash, so the row never has a blank column.
    /// </summary>
    public string SourceText => Upgrade.Source ?? "—";

    public string PublisherText => string.IsNullOrEmpty(_publisher)
        ? string.Empty
        : L.Format("winapp.updates.publisher", ("publisher", _publisher));

    public bool Selectable => Upgrade.Selectable;

    /// <summary>
    /// Why this row cannot (or should not) be updated, or empty when it is
    /// ordinary.
    /// </summary>
    public string Note =>
        Upgrade.Pinned ? L.Get("winapp.updates.pinned")
        : Upgrade.IdTruncated ? L.Get("winapp.updates.truncated")
        : Upgrade.RequiresExplicit ? L.Get("winapp.updates.explicit")
        : string.Empty;

    /// <summary>
    /// Note tests pinned, then a truncated id, then explicit-only. A row with several of these
    /// shows only the first reason.
    /// </summary>
    public bool HasNote => Note.Length > 0;

    /// <summary>
    /// Repeats the visible columns in one string so an assistive reader announces the row as it is
    /// shown.
    /// </summary>
    public string AutomationName => $"{Name}, {Versions}, {SourceText}";

    [ObservableProperty] private bool _isSelected;

    /// <summary>Where this item is: a fixed status or the result.</summary>
    [ObservableProperty] private string _status;

    /// <summary>0-100. A row is at 100 once its result is known.</summary>
    [ObservableProperty] private double _progress;

    [ObservableProperty] private bool _isRunning;
}

public sealed partial class UpdatesViewModel : ObservableObject
{
    /// <summary>
    /// One client serves both the check and the upgrades.
    /// </summary>
    private readonly WingetClient _client = new();
    /// <summary>
    /// Non-null only while CheckAsync runs; it is created there and disposed in its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>Set by Stop; ends the run between packages.</summary>
    private bool _stopRequested;

    public UpdatesViewModel()
    {
        // Read once at construction. If winget disappears later, the check surfaces it as
        // FileNotFoundException instead.
        WingetMissing = !WingetClient.IsAvailable;
    }

    /// <summary>
    /// Whether this machine has winget at all.
    /// </summary>
    public bool WingetMissing { get; }

    public ObservableCollection<UpdateItem> Items { get; } = new();

    /// <summary>
    /// Both commands' CanExecute read this flag, so they are re-queried whenever it flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand), nameof(UpdateSelectedCommand))]
    private bool _isBusy;

    /// <summary>
    /// True for the whole of an upgrade run, not only while one package is
    /// being upgraded.
    /// </summary>
    [ObservableProperty] private bool _isUpdating;

    [ObservableProperty] private string _statusText = string.Empty;

    /// <summary>"15 updates".</summary>
    [ObservableProperty] private string _countText = string.Empty;

    [ObservableProperty] private bool _isEmpty;

    /// <summary>The InfoBar line; null hides it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage), nameof(MessageSeverity))]
    private string? _message;

    /// <summary>True for a refusal or a failure; false for a summary.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageSeverity))]
    private bool _messageIsWarning;

    public bool WingetAvailable => !WingetMissing;

    public bool IsIdle => !IsBusy;

    public bool HasMessage => !string.IsNullOrEmpty(Message);

    public InfoBarSeverity MessageSeverity =>
        MessageIsWarning ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;

    /// <summary>How many rows will be updated if "Update selected" is pressed now.</summary>
    public int SelectedCount => Items.Count(i => i.IsSelected && i.Selectable);

    // ---- Check ----

    private bool CanCheck() => !IsBusy && !WingetMissing;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckAsync()
    {
        IsBusy = true;
        Message = null;
        StatusText = L.Get("winapp.updates.checking");
        // A fresh source for each check, so a Stop from an earlier run cannot cancel this one.
        _cts = new CancellationTokenSource();

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the bound Items collection and
            // properties require.
            var upgrades = await _client.ListUpgradesAsync(_cts.Token).ConfigureAwait(true);

            // Off the UI thread: the registry walk would otherwise hold it up.
            IReadOnlyList<TalbeLio.Engine.Apps.InstalledApp> installed = Array.Empty<TalbeLio.Engine.Apps.InstalledApp>();
            try
            {
                // If the inventory walk fails with an I/O or access error, installed stays empty
                // and every publisher is null.
                installed = await Task.Run(
                    () => InstalledAppsInventory.Enumerate(includeUpdates: false)).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Publisher is a nicety; the list works without it.
            }

            foreach (UpdateItem item in Items)
            {
                // Unsubscribing before Clear stops discarded rows from still calling
                // OnItemChanged.
                item.PropertyChanged -= OnItemChanged;
            }
            Items.Clear();

            // Updatable rows first, in name order; the rows below them explain
            // themselves.
            foreach (WingetUpgrade upgrade in upgrades
                         .OrderBy(u => !u.Selectable)
                         .ThenBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // The first installed app whose name matches case-insensitively supplies the
                // publisher. With no match, the publisher is null.
                string? publisher = installed.FirstOrDefault(a =>
                    string.Equals(a.Name, upgrade.Name, StringComparison.OrdinalIgnoreCase))?.Publisher;
                var item = new UpdateItem(upgrade, publisher);
                item.PropertyChanged += OnItemChanged;
                Items.Add(item);
            }

            // Items is cleared only here, after both lookups finish. A cancelled or failed check
            // therefore leaves the previous rows on screen.
            IsEmpty = Items.Count == 0;
            // Counts only selectable rows. For example, 15 upgrades of which 2 are pinned show a
            // count of 13.
            CountText = L.Format("winapp.updates.count",
                ("count", Items.Count(i => i.Selectable)));

            StatusText = IsEmpty ? L.Get("winapp.updates.none") : string.Empty;
        }
        catch (OperationCanceledException)
        {
            // A cancelled check shows no message, only an emptied status line.
            StatusText = string.Empty;
        }
        catch (FileNotFoundException)
        {
            // The package manager went away between the page opening and this.
            SetMessage(L.Get("winapp.updates.missing"), warning: true);
        }
        catch (Win32Exception)
        {
            // A failed process start, an I/O error and an invalid state all show the same warning.
            SetMessage(L.Get("winapp.updates.checkFailed"), warning: true);
        }
        catch (IOException)
        {
            SetMessage(L.Get("winapp.updates.checkFailed"), warning: true);
        }
        catch (InvalidOperationException)
        {
            SetMessage(L.Get("winapp.updates.checkFailed"), warning: true);
        }
        finally
        {
            // Always clears IsBusy, which re-enables both commands.
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(UpdateItem.IsSelected))
        {
            // Selection changes can make the update command available or unavailable, so its
            // CanExecute is re-run.
            UpdateSelectedCommand.NotifyCanExecuteChanged();
        }
    }

    // ---- Update ----

    private bool CanUpdate() => !IsBusy && Items.Any(i => i.IsSelected && i.Selectable);

    [RelayCommand(CanExecute = nameof(CanUpdate))]
    private async Task UpdateSelectedAsync()
    {
        // The queue is a snapshot. Rows deselected on success during the run, or ticked mid-run,
        // do not change which packages are processed.
        var queue = Items.Where(i => i.IsSelected && i.Selectable).ToList();
        IsBusy = true;
        IsUpdating = true;
        _stopRequested = false;

        int ok = 0, failed = 0;
        int index = 0;
        try
        {
            foreach (UpdateItem item in queue)
            {
                // Only checked between packages, so a Stop lets the current upgrade run to its
                // end.
                if (_stopRequested)
                {
                    break;
                }
                // Counts started packages. With five queued, the third shows as 3 of 5.
                index++;

                StatusText = L.Format("winapp.updates.running",
                    ("name", item.Name), ("index", index), ("total", queue.Count));
                item.IsRunning = true;
                item.Progress = 0;
                item.Status = L.Get("winapp.updates.result.running");

                try
                {
                    // The reported fraction 0–1 is scaled to the row's 0–100, so 0.42 shows as 42.
                    WingetRunResult result = await _client.UpgradeAsync(item.Upgrade,
                        new Progress<double>(f => item.Progress = f * 100)).ConfigureAwait(true);

                    // A "failed" explanation shows the exit code as eight hex digits, so exit code
                    // 1 reads 0x00000001. Any other explanation is looked up as a result.* text
                    // key.
                    item.Status = result.Explanation == "failed"
                        ? L.Format("winapp.updates.result.failed",
                            ("code", "0x" + result.ExitCode.ToString("X8", CultureInfo.InvariantCulture)))
                        : L.Get("winapp.updates.result." + result.Explanation);

                    if (result.Succeeded)
                    {
                        ok++;
                        // Deselecting a finished row keeps it out of the next run. Through
                        // OnItemChanged, it also re-queries the update command.
                        item.IsSelected = false;
                    }
                    else
                    {
                        failed++;
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
                {
                    // With no exit code, the exception's type name fills the code slot.
                    item.Status = L.Format("winapp.updates.result.failed", ("code", ex.GetType().Name));
                    failed++;
                }
                finally
                {
                    item.IsRunning = false;
                    // Set in finally, so every processed row reaches 100 whatever its outcome.
                    item.Progress = 100;
                }
            }

            // After a Stop, the counts cover only the packages processed. Any failure turns the
            // summary into a warning.
            SetMessage(L.Format("winapp.updates.summary", ("ok", ok), ("failed", failed)),
                warning: failed > 0);
        }
        finally
        {
            // Reset in finally so the page returns to idle even if an unexpected exception escapes
            // the loop.
            StatusText = string.Empty;
            IsUpdating = false;
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Stop()
    {
        // During an update _cts is null, so only the flag acts. During a check, the cancel ends
        // the listing.
        _stopRequested = true;
        _cts?.Cancel();
    }

    [RelayCommand]
    private void GetWinget()
    {
        ShellActions.OpenAppInstallerInStore();
    }

    private void SetMessage(string? text, bool warning)
    {
        // Setting the warning flag before the text means the InfoBar has its severity by the time
        // HasMessage turns true.
        MessageIsWarning = warning;
        Message = text;
    }
}

/*
 * Lists the fixed drives and builds a size map of a chosen location, either through an in-process
 * analysis or through an elevated helper that scans a whole volume. The resulting tree is browsed
 * by moving `Current` (the level shown) and `Selected` (the highlighted child), with breadcrumbs
 * rebuilt after every move, and side lists of largest folders, files and file types. `Begin` and
 * `End` bracket each scan: they share `IsBusy` and the cancellation source that `Cancel` signals.
 * A selected folder or file can be snapshotted and handed to the review, subject to the same path
 * guard used for cleaning.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using TalbeLio.App.Services;
using TalbeLio.Core.Elevation;
using TalbeLio.Core.Paths;
using TalbeLio.Core.Space;
using TalbeLio.Engine.Cleanup;
using TalbeLio.Engine.IO;
using TalbeLio.Engine.Space;
using TalbeLio.Windows.Platform.Shell;
using TalbeLio.Windows.Platform.Space;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml.Controls;

namespace TalbeLio.App.ViewModels;

public sealed partial class DiskMapViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound on files collected from one folder when adding it to review; reaching it sets
    /// the truncated flag and extends the message.
    /// </summary>
    private const int ManualReviewFileCap = ManualReview.MaxFilesPerFolder;
    /// <summary>
    /// Origin id stamped on every finding this page creates through `ManualReview.ToFinding`.
    /// </summary>
    private const string OriginId = "user.diskmap";

    /// <summary>
    /// Created in `Begin`, disposed and set to null in `End`; while idle it is null, so `Cancel`
    /// does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AnalyzeCommand))]
    [NotifyCanExecuteChangedFor(nameof(FullScanCommand))]
    [NotifyPropertyChangedFor(nameof(CanFullScan))]
    private Option? _selectedLocation;

    /// <summary>
    /// `AddToReviewAsync` also sets this directly, without `Begin`, so no cancellation source
    /// exists during that work.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AnalyzeCommand))]
    [NotifyCanExecuteChangedFor(nameof(FullScanCommand))]
    [NotifyCanExecuteChangedFor(nameof(AddToReviewCommand))]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(CanFullScan))]
    private bool _isBusy;

    /// <summary>
    /// The node whose children the map shows; null until the first successful scan, which keeps
    /// `HasMap` false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMap))]
    private SpaceNode? _current;

    /// <summary>
    /// Usually a child of `Current`; each change recomputes the title, detail and hint in
    /// `OnSelectedChanged`.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddToReviewCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenInExplorerCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpCommand))]
    private SpaceNode? _selected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage), nameof(MessageSeverity))]
    private string? _message;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MessageSeverity))]
    private bool _messageIsWarning;

    /// <summary>
    /// Stays false after a full scan because the helper result carries only the folder tree.
    /// </summary>
    [ObservableProperty]
    private bool _hasFileLists;

    [ObservableProperty]
    private bool _showReviewLink;

    private readonly AppServices _services = AppServices.Current;

    public ObservableCollection<Option> Locations { get; } = new();
    public ObservableCollection<Crumb> Crumbs { get; } = new();
    public ObservableCollection<SpaceRow> LargestFolders { get; } = new();
    public ObservableCollection<SpaceRow> LargestFiles { get; } = new();
    public ObservableCollection<SpaceRow> Types { get; } = new();

    [ObservableProperty]
    private string _progressText = string.Empty;

    [ObservableProperty]
    private string _selectedTitle = string.Empty;

    [ObservableProperty]
    private string _selectedDetail = string.Empty;

    [ObservableProperty]
    private string _selectedHint = string.Empty;

    [ObservableProperty]
    private string _summary = string.Empty;

    [ObservableProperty]
    private string _skippedText = string.Empty;

    public bool HasMap => Current is not null;
    public bool IsIdle => !IsBusy;
    public bool HasMessage => !string.IsNullOrEmpty(Message);
    public InfoBarSeverity MessageSeverity => MessageIsWarning
        ? InfoBarSeverity.Warning
        : InfoBarSeverity.Informational;

    /// <summary>
    /// Read once when the view model is created; `CanFullScan` depends on it.
    /// </summary>
    public bool HelperAvailable { get; } = AppServices.HelperAvailable;

    /// <summary>Full scan — only a local fixed NTFS volume.</summary>
    public bool CanFullScan
    {
        get
        {
            if (IsBusy || !HelperAvailable)
            {
                return false;
            }

            string? location = SelectedLocation?.Value;
            // Accepts only a drive root such as "D:\" (three characters, colon second), so a
            // folder added by `UseFolder` never qualifies; "d:\" is checked as 'D'. A new
            // `VolumeInventory` is queried on every evaluation.
            return location is { Length: 3 } && location[1] == ':'
                && new VolumeInventory().IsLocalFixedNtfs(char.ToUpperInvariant(location[0]));
        }
    }

    public DiskMapViewModel()
    {
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready fixed drives are listed; an `IOException` while reading the label or
                // sizes skips that drive instead of failing the constructor.
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
                {
                    continue;
                }

                // With label "Data" and name "D:\" the label becomes "Data (D:)"; without a label
                // it is just "D:\".
                string label = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                    ? drive.Name
                    : $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})";
                Locations.Add(new Option(
                    drive.Name,
                    $"{label} — {L.Format("winapp.home.freeOfTotal", ("free", L.Bytes(drive.AvailableFreeSpace)), ("total", L.Bytes(drive.TotalSize)))}"));
            }
            catch (IOException)
            {
            }
        }

        // Preselects the first drive; with no drives it stays null, so Analyze is disabled.
        SelectedLocation = Locations.FirstOrDefault();
    }

    /// <summary>Comes in from Browse after Expand — the drive there may not be one from the list.</summary>
    public void UseFolder(string path)
    {
        // A case-insensitive match reuses the existing option; otherwise the path becomes both
        // value and label of a new option.
        Option location = Locations.FirstOrDefault(
            x => string.Equals(x.Value, path, StringComparison.OrdinalIgnoreCase))
            ?? new Option(path, path);
        if (!Locations.Contains(location))
        {
            Locations.Add(location);
        }

        SelectedLocation = location;
    }

    private bool CanAnalyze() => !IsBusy && SelectedLocation is not null;

    [RelayCommand(CanExecute = nameof(CanAnalyze))]
    private async Task AnalyzeAsync()
    {
        // Checked again because the command can be invoked when the selection has changed since
        // `CanExecute` was evaluated.
        string? path = SelectedLocation?.Value;
        if (path is null)
        {
            return;
        }

        Begin();
        try
        {
            // `Progress<T>` is created on the UI thread here, so its callbacks are posted back
            // there and may set `ProgressText`.
            IProgress<SpaceProgress> progress = new Progress<SpaceProgress>(
                p => ProgressText = L.Format("winapp.diskmap.progress", ("count", p.Files), ("size", L.Bytes(p.Bytes))));

            SpaceAnalyzer analyzer = new(new WindowsSpaceDirectoryReader(), null);
            // `_cts` was just created by `Begin`, which is why the null-forgiving operator holds.
            SpaceReport report = await analyzer.AnalyzeAsync(path, progress, _cts!.Token);

            // The map is shown before the lists are filled; `FillLists` works only from the report
            // and does not need `Current`.
            Show(report.Root);
            Summary = L.Format(
                "winapp.diskmap.summary", ("size", L.Bytes(report.Root.Bytes)), ("count", report.Statistics.Files));
            SpaceStatistics s = report.Statistics;
            SkippedText = L.Format(
                "winapp.diskmap.skipped", ("links", s.ReparsePointsSkipped), ("cloud", s.CloudPlaceholders),
                ("denied", s.InaccessibleDirectories));
            FillLists(report);
        }
        catch (OperationCanceledException)
        {
            SetMessage(L.Get("winapp.diskmap.cancelled"), warning: false);
        }
        catch (RootIsReparsePointException)
        {
            SetMessage(L.Get("winapp.diskmap.rootLink"), warning: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not the whole process: the drive was removed or access was denied between choosing and starting.
            SetMessage(L.Get("app.errors.permission"), warning: true);
        }
        finally
        {
            End();
        }
    }

    private bool CanFullScanNow() => CanFullScan;

    /// <summary>Full scan through the helper: a second process, started through UAC.</summary>
    [RelayCommand(CanExecute = nameof(CanFullScanNow))]
    private async Task FullScanAsync()
    {
        string? location = SelectedLocation?.Value;
        // Same drive-root shape as `CanFullScan`, since the helper takes only a drive letter.
        if (location is not { Length: 3 })
        {
            return;
        }

        Begin();
        ProgressText = L.Get("winapp.diskmap.scanning");
        try
        {
            (SpaceNode root, HelperVolumeSummary? summary)? result =
                await _services.ScanVolumeElevatedAsync(char.ToUpperInvariant(location[0]), _cts!.Token);
            // A null result means the elevation prompt was declined, not an error.
            if (result is null)
            {
                SetMessage(L.Get("winapp.elevation.declined"), warning: true);
                return;
            }

            Show(result.Value.root);
            HelperVolumeSummary? s = result.Value.summary;
            Summary = L.Format(
                "winapp.diskmap.summary", ("size", L.Bytes(result.Value.root.Bytes)), ("count", s?.Files ?? 0));
            SkippedText = L.Format(
                "winapp.diskmap.skipped", ("links", 0), ("cloud", s?.CloudPlaceholders ?? 0), ("denied", s?.Unsized ?? 0));
            // The helper gives no file or type lists, so lists from an earlier analysis are
            // cleared rather than left stale beside a new tree.
            LargestFiles.Clear();
            Types.Clear();
            HasFileLists = false;
            FillFolders(result.Value.root);
            SetMessage(L.Get("winapp.diskmap.fullScanDone"), warning: false);
        }
        catch (FileNotFoundException)
        {
            SetMessage(L.Get("winapp.elevation.helperMissing"), warning: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or HelperProtocolException or OperationCanceledException
            or System.ComponentModel.Win32Exception)
        {
            SetMessage(L.Get("winapp.elevation.failed"), warning: true);
        }
        finally
        {
            End();
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// `IsBusy` first disables the scan commands; the old message is cleared so the info bar shows
    /// nothing stale during the scan.
    /// </summary>
    private void Begin()
    {
        IsBusy = true;
        Message = null;
        ProgressText = L.Get("winapp.diskmap.scanning");
        _cts = new CancellationTokenSource();
    }

    /// <summary>
    /// Called from every scan's `finally`, so the busy state and token never outlive a scan, even
    /// when it fails or is cancelled.
    /// </summary>
    private void End()
    {
        IsBusy = false;
        _cts?.Dispose();
        _cts = null;
    }

    private void Show(SpaceNode root)
    {
        Current = root;
        // Null when the root has no children, which clears the selection texts.
        Selected = root.Children.FirstOrDefault();
        RebuildCrumbs();
    }

    /// <summary>Prepares the list rows; the nodes are kept for "Go to".</summary>
    private void FillLists(SpaceReport report)
    {
        FillFolders(report.Root);

        LargestFiles.Clear();
        // `Math.Max(1, …)` avoids division by zero on an empty root; a 500 MB file under a 10,000
        // MB root gives 5.0.
        long rootBytes = Math.Max(1, report.Root.Bytes);
        // At most 20 rows, in the order the report lists them.
        foreach (SpaceFile file in report.LargestFiles.Take(20))
        {
            LargestFiles.Add(new SpaceRow(
                Path.GetFileName(file.Path),
                Path.GetDirectoryName(file.Path) ?? string.Empty,
                L.Bytes(file.Bytes),
                100.0 * file.Bytes / rootBytes,
                file.Path,
                null));
        }

        Types.Clear();
        foreach (SpaceTypeTotal total in report.Categories)
        {
            // Type rows carry neither a path nor a node, so `ShowInExplorer` and `Reveal` do
            // nothing for them.
            Types.Add(new SpaceRow(
                L.Get("winapp.diskmap.type." + total.Key),
                L.Format("winapp.diskmap.files", ("count", total.Files)),
                L.Bytes(total.Bytes),
                100.0 * total.Bytes / rootBytes,
                null,
                null));
        }

        HasFileLists = true;
    }

    private void FillFolders(SpaceNode root)
    {
        LargestFolders.Clear();
        long rootBytes = Math.Max(1, root.Bytes);

        // The largest FOLDER to clean: the same idea as for files, only taken
        // from the size tree, from the root downward. Wrappers (a node whose size sits almost
        // entirely in one child) are left out, so Users/your folder/AppData is not repeated.
        var all = new List<SpaceNode>();
        // Iterative depth-first walk with an explicit stack; it collects every directory below the
        // root but not the root itself.
        var pending = new Stack<SpaceNode>(root.Children.Where(c => c.IsDirectory));
        while (pending.Count > 0)
        {
            SpaceNode node = pending.Pop();
            all.Add(node);
            foreach (SpaceNode child in node.Children.Where(c => c.IsDirectory))
            {
                pending.Push(child);
            }
        }

        foreach (SpaceNode folder in all
            .Where(n => !n.Children.Any(c => c.IsDirectory && c.Bytes >= n.Bytes * 0.9))
            .OrderByDescending(n => n.Bytes)
            .Take(20))
        {
            // The path serves as the displayed location and the Explorer target; the node is kept
            // so `Reveal` can open it.
            string path = folder.FullPath('\\');
            LargestFolders.Add(new SpaceRow(
                folder.Name,
                path,
                L.Bytes(folder.Bytes),
                100.0 * folder.Bytes / rootBytes,
                path,
                folder));
        }
    }

    public void Open(SpaceNode node)
    {
        // Files and empty folders are not opened, so the map never moves to a level with nothing
        // to show.
        if (!node.IsDirectory || node.Children.Count == 0)
        {
            return;
        }

        Current = node;
        Selected = node.Children.FirstOrDefault();
        RebuildCrumbs();
    }

    private bool CanUp() => Current?.Parent is not null;

    [RelayCommand(CanExecute = nameof(CanUp))]
    private void Up()
    {
        // Returns without effect at the root, whose parent is null.
        if (Current?.Parent is not { } parent)
        {
            return;
        }

        SpaceNode from = Current;
        Current = parent;
        // Selecting the folder just left marks where the user came from.
        Selected = from;
        RebuildCrumbs();
    }

    public void GoTo(Crumb crumb)
    {
        // Crumbs come from the ancestry of a node already shown, so no emptiness check is made
        // here.
        Current = crumb.Node;
        Selected = crumb.Node.Children.FirstOrDefault();
        RebuildCrumbs();
    }

    /// <summary>Opens this folder in the map from a list row.</summary>
    public void Reveal(SpaceRow row)
    {
        if (row.Node is not { } node)
        {
            return;
        }

        Open(node);
    }

    private void RebuildCrumbs()
    {
        Crumbs.Clear();
        if (Current is null)
        {
            return;
        }

        // One crumb per node, in the order `Ancestry` returns them.
        foreach (SpaceNode node in Current.Ancestry())
        {
            Crumbs.Add(new Crumb(node.Name, node));
        }

        // `Current` has no command notification of its own, so `Up` is re-evaluated here after
        // every move.
        UpCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedChanged(SpaceNode? value)
    {
        if (value is null)
        {
            SelectedTitle = SelectedDetail = SelectedHint = string.Empty;
            return;
        }

        SelectedTitle = DisplayName(value);
        // "P1" gives one decimal place in the UI culture; a share of 0.253 becomes 25.3%.
        string percent = value.ShareOfParent.ToString("P1", CultureInfo.CurrentUICulture);
        SelectedDetail = L.Format(
            "winapp.diskmap.selectedDetail", ("size", L.Bytes(value.Bytes)), ("percent", percent),
            ("count", value.FileCount));
        // The protected hint appears only for nodes that have a review path and fail the guard;
        // the "other files" group and the root get none.
        SelectedHint = value.Kind != SpaceNodeKind.OtherFiles && ReviewPath(value) is { } path && !IsReviewable(value, path)
            ? L.Get("winapp.diskmap.protectedHint")
            : string.Empty;
    }

    public static string DisplayName(SpaceNode n) => n.Kind == SpaceNodeKind.OtherFiles
        ? L.Format("winapp.diskmap.otherFiles", ("count", n.FileCount))
        : n.Name;

    /// <summary>
    /// Null for the aggregated "other files" node and for the root, which disables Explorer and Add
    /// to review for both.
    /// </summary>
    private static string? ReviewPath(SpaceNode n) => n.Kind != SpaceNodeKind.OtherFiles && n.Parent is not null
        ? n.FullPath('\\')
        : null;

    /// <summary>Whether this may be sent to review — the same protection as for cleaning.</summary>
    private bool IsReviewable(SpaceNode n, string path)
    {
        PathGuard? guard = _services.Guard;
        if (guard is null)
        {
            // Without a guard nothing is reviewable, so Add to review stays disabled.
            return false;
        }

        if (n.IsDirectory)
        {
            return ManualReview.FolderIsReviewable(guard, path);
        }

        // The folder the file is in: it would pass the same check in the review as well.
        string? folder = Path.GetDirectoryName(path);
        return folder is not null && ManualReview.DenyReason(guard, folder, path) is null;
    }

    private bool CanOpenSelected() => Selected is { } n && ReviewPath(n) is not null;

    [RelayCommand(CanExecute = nameof(CanOpenSelected))]
    private void OpenInExplorer()
    {
        if (Selected is { } n && ReviewPath(n) is { } path)
        {
            ShellActions.ShowInExplorer(path);
        }
    }

    /// <summary>Opens one list row (large folders, largest files, types).</summary>
    public static void ShowInExplorer(SpaceRow row)
    {
        if (row.Path is { } path)
        {
            ShellActions.ShowInExplorer(path);
        }
    }

    private bool CanAddSelected()
    {
        // Busy, no selection and no review path all disable the command before the guard is
        // consulted.
        if (IsBusy || Selected is not { } n || ReviewPath(n) is not { } path)
        {
            return false;
        }

        return IsReviewable(n, path);
    }

    /// <summary>
    /// Hands the selection to the regular Review: there it gets a snapshot, evidence and the
    /// same protection check as in the regular review.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddSelected))]
    private async Task AddToReviewAsync()
    {
        if (Selected is not { } n || ReviewPath(n) is not { } path)
        {
            return;
        }

        // Set directly so the scan and add commands are disabled while files are collected.
        IsBusy = true;
        try
        {
            IFileSystem fs = new PhysicalFileSystem();
            bool truncated = false;
            string root;
            IReadOnlyList<Core.Model.FileSnapshot> snapshots;

            // 20,000 is the cap: if there are more files, we say AT ONCE that not all
            // the space is shown, otherwise the user decides on an incomplete picture.
            if (n.IsDirectory)
            {
                root = path;
                (snapshots, truncated) = await Task.Run(() =>
                {
                    IReadOnlyList<Core.Model.FileSnapshot> files = ManualReview.CollectFiles(
                        fs, path, System.Threading.CancellationToken.None, out bool tr, ManualReviewFileCap);
                    return (files, tr);
                });
            }
            else
            {
                // `ReviewPath` requires a parent node, so a selected file always has a containing
                // folder here.
                root = Path.GetDirectoryName(path)!;
                Core.Model.FileSnapshot? one = ManualReview.SnapshotFile(fs, path);
                // A file that cannot be snapshotted gives an empty list, and the message then
                // reports 0 added.
                snapshots = one is not null ? new[] { one } : Array.Empty<Core.Model.FileSnapshot>();
            }

            int added = _services.AddToReview(
                snapshots.Select(f => ManualReview.ToFinding(f, OriginId)), root);
            string text = L.Format("winapp.diskmap.added", ("count", added));
            if (truncated)
            {
                text += " " + L.Format("winapp.diskmap.addedTruncated", ("count", ManualReviewFileCap));
            }
            SetMessage(text, warning: false);
            // Must follow `SetMessage`, which hides the link; it shows only when at least one
            // finding was added.
            ShowReviewLink = added > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetMessage(L.Get("app.errors.permission"), warning: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void SetMessage(string text, bool warning)
    {
        // Each new message hides the review link; only a successful add turns it back on
        // afterwards.
        ShowReviewLink = false;
        MessageIsWarning = warning;
        Message = text;
    }
}

/*
 * Scans one chosen folder for duplicate files and turns the finder's groups into display rows.
 * Setting Folder enables the find command. Running it raises IsScanning, clears the old results
 * and runs the finder on a background thread. It then fills Groups, biggest savings first, and
 * sets either Summary or IsEmptyResult. Cancel reaches the running scan only through the shared
 * _cts field, which is set just for the duration of a scan.
 */
using System.Collections.ObjectModel;
using TalbeLio.App.Services;
using TalbeLio.Core.Model;
using TalbeLio.Engine.Duplicates;
using TalbeLio.Engine.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalbeLio.App.ViewModels;

/// <summary>Duplicate-file finder over a folder, listing the largest groups first.</summary>
public sealed partial class DuplicatesViewModel : ObservableObject
{
    /// <summary>
    /// Caps only the rows added to Groups; the summary still counts and sums every group found.
    /// </summary>
    private const int ResultLimit = 200;

    /// <summary>
    /// Null when no scan is running, so Cancel does nothing then.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FindCommand))]
    [NotifyPropertyChangedFor(nameof(HasFolder), nameof(FolderText))]
    private string? _folder;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(FindCommand))]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    private bool _isScanning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSummary))]
    private string? _summary;

    [ObservableProperty]
    private bool _isEmptyResult;

    public bool HasSummary => !string.IsNullOrEmpty(Summary);

    public bool HasFolder => !string.IsNullOrEmpty(Folder);

    public bool IsIdle => !IsScanning;

    public string FolderText => HasFolder ? L.Format("winapp.duplicates.folder", ("path", Folder!)) : string.Empty;

    public ObservableCollection<DuplicateGroupItem> Groups { get; } = new();

    private bool CanFind() => HasFolder && !IsScanning;

    [RelayCommand(CanExecute = nameof(CanFind))]
    private async Task FindAsync()
    {
        var root = Folder;
        if (root is null)
        {
            return;
        }

        // IsScanning turns true before _cts is created, which disables FindCommand so a second
        // scan cannot start and replace the token source.
        IsScanning = true;
        IsEmptyResult = false;
        Summary = null;
        Groups.Clear();

        _cts = new CancellationTokenSource();
        try
        {
            var finder = new DuplicateFinder(new PhysicalFileSystem(), null);
            // Passing the token to Task.Run as well means a cancel before the work starts also
            // surfaces as OperationCanceledException.
            var found = await Task.Run(() => finder.FindAsync([root], _cts.Token), _cts.Token);

            // Sorting happens before Take, so the 200 groups kept are those with the most
            // reclaimable bytes.
            foreach (var group in found.OrderByDescending(g => g.ReclaimableBytes).Take(ResultLimit))
            {
                var files = group.Files.Select(f => new DuplicateFileItem(
                    Path: f.Path,
                    Folder: Path.GetDirectoryName(f.Path) ?? string.Empty,
                    FileName: Path.GetFileName(f.Path),
                    Modified: f.LastWriteUtc.ToLocalTime().ToString("g"))).ToList();

                Groups.Add(new DuplicateGroupItem(
                    Title: files[0].FileName,
                    Detail: L.Format("winapp.duplicates.copies", ("count", files.Count)) + " · " + L.Bytes(group.SizeBytes),
                    Files: files));
            }

            IsEmptyResult = found.Count == 0;
            // Leaving Summary null when nothing is found makes HasSummary false, so IsEmptyResult
            // drives the view instead.
            Summary = found.Count == 0
                ? null
                : L.Format("winapp.duplicates.summary",
                    ("count", found.Count),
                    ("size", L.Bytes(found.Sum(g => g.ReclaimableBytes))));
        }
        catch (OperationCanceledException)
        {
            Groups.Clear();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Summary = L.Get("app.errors.permission");
        }
        finally
        {
            // Runs on every path, so the command is re-enabled and Cancel becomes a no-op once
            // _cts is nulled.
            IsScanning = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();
}

/// <summary>A set of files that are copies of each other, with a title, a detail line and the files.</summary>
public sealed record DuplicateGroupItem(string Title, string Detail, IReadOnlyList<DuplicateFileItem> Files);

/// <summary>One file in a duplicate group: its path, the folder it sits in, its name and
/// its local modification time.</summary>
public sealed record DuplicateFileItem(string Path, string Folder, string FileName, string Modified)
{
    /// <summary>Accessibility name: the file name plus its folder, so a screen-reader user can
    /// distinguish two same-named copies that live in different folders.</summary>
    public string AutomationName => FileName + ", " + Folder;
}

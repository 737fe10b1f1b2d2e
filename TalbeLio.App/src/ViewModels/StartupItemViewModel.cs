using TalbeLio.App.Services;
using TalbeLio.Windows.Platform.Startup;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalbeLio.App.ViewModels;

/// <summary>A startup entry with its toggle (ADR-0038): never-measured impact shown honestly.</summary>
public sealed partial class StartupItemViewModel : ObservableObject
{
    public StartupItemViewModel(StartupEntry entry)
    {
        Entry = entry;
        // This writes the backing field so that construction raises no change notification.
        _isEnabled = entry.Enabled;
    }

    public StartupEntry Entry { get; private set; }
    public string Name => Entry.Name;
    /// <summary>
    /// A null command is shown as empty text.
    /// </summary>
    public string Command => Entry.Command ?? string.Empty;
    /// <summary>
    /// Any source not listed here, including new ones, maps to the task label.
    /// </summary>
    public string Source => L.Get("winapp.startup.source."
        + (Entry.Source switch
        {
            StartupSource.RunUser => "runUser",
            StartupSource.RunMachine => "runMachine",
            StartupSource.RunMachine32 => "runMachine32",
            StartupSource.FolderUser => "folderUser",
            StartupSource.FolderCommon => "folderCommon",
            _ => "task",
        }));
    /// <summary>Never measured (D-004): stated honestly, not “unknown”.</summary>
    public string Impact => L.Get("app.startup.impact.notMeasured");
    public bool RequiresElevation => Entry.RequiresElevation;
    public string ElevationTooltip => L.Get("winapp.startup.machineScope");
    /// <summary>Letter mark for the row — a plain entry carries no brand icon.</summary>
    public string Initial => string.IsNullOrEmpty(Name) ? "?" : char.ToUpperInvariant(Name[0]).ToString();

    /// <summary>
    /// Update swaps in a fresh entry but notifies only IsEnabled; the other properties derived from
    /// Entry raise no change event.
    /// </summary>
    internal void Update(StartupEntry e)
    {
        Entry = e;
        IsEnabled = e.Enabled;
    }

    [ObservableProperty] private bool _isEnabled;
}

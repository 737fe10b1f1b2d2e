/*
 * Lists startup entries and turns them on or off. Load rebuilds Items sorted by name. ApplyAsync
 * writes the sources that MachineLocation does not map directly through StartupApps, and sends the
 * mapped machine-wide sources to an elevated helper as a single request. On success, the item
 * takes a copy of its entry with the new Enabled value. On failure, Message is set and IsEnabled
 * is reset to the entry's stored value, so the item's enabled state returns to what it was before.
 */
using System.Collections.ObjectModel;
using TalbeLio.App.Services;
using TalbeLio.Core.Elevation;
using TalbeLio.Windows.Platform;
using TalbeLio.Windows.Platform.Startup;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TalbeLio.App.ViewModels;

public sealed partial class StartupViewModel : ObservableObject
{
    public ObservableCollection<StartupItemViewModel> Items { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    private string? _message;

    /// <summary>
    /// Refreshed whenever Message changes, through the notification attribute on that field.
    /// </summary>
    public bool HasMessage => !string.IsNullOrEmpty(Message);

    [ObservableProperty]
    private bool _isEmpty;

    public StartupViewModel() => Load();

    public void Load()
    {
        Items.Clear();
        // The sort uses the current culture and ignores case, so the list order can differ between
        // locales.
        foreach (var e in StartupApps.Enumerate().OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase))
            Items.Add(new StartupItemViewModel(e));
        IsEmpty = Items.Count == 0;
    }

    /// Returns true if the change was applied.
    public async Task<bool> ApplyAsync(StartupItemViewModel item, bool enable)
    {
        // Only the HKLM Run key (both views) and the all-users Startup folder map to a location;
        // every other source is written in-process without elevation.
        if (MachineLocation(item.Entry.Source) is { } location)
        {
            // Machine-wide entry: broker it through the elevated helper.
            return await ApplyElevatedAsync(item, location, enable);
        }
        try
        {
            StartupApps.SetEnabled(item.Entry, enable);
            // The record is copied with the new value, so the item's Entry matches what was just
            // written.
            item.Update(item.Entry with { Enabled = enable });
            Message = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the failed attempt is audited, along with the value that was requested.
            StartupApproved.Audit("set-enabled", item.Entry, enable);
            Message = UserMessage.FromException(ex);
            // Resets the item to the last value that was actually applied.
            item.IsEnabled = item.Entry.Enabled;
            return false;
        }
    }

    /// <summary>
    /// A null result means the source is written in-process without elevation.
    /// </summary>
    private static MachineStartupLocation? MachineLocation(StartupSource source) => source switch
    {
        StartupSource.RunMachine => MachineStartupLocation.Run,
        StartupSource.RunMachine32 => MachineStartupLocation.Run32,
        StartupSource.FolderCommon => MachineStartupLocation.StartupFolder,
        _ => null,
    };

    private async Task<bool> ApplyElevatedAsync(StartupItemViewModel item, MachineStartupLocation location, bool enable)
    {
        // The request names the location, the entry name and the target state.
        var request = HelperClientSession.Op("set-machine-startup-approved") with
        {
            Location = location,
            Name = item.Entry.Name,
            Enabled = enable,
        };
        HelperRunResult? result;
        try
        {
            result = await Elevation.RunHelperAsync([request]);
        }
        catch (FileNotFoundException)
        {
            Message = L.Get("winapp.elevation.helperMissing");
            item.IsEnabled = item.Entry.Enabled;
            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or HelperProtocolException or OperationCanceledException
                                   or System.ComponentModel.Win32Exception)
        {
            // Communication errors become an empty response list, which cannot match the single-Ok
            // pattern below and so ends in the generic failure message.
            result = new HelperRunResult(Array.Empty<HelperResponse>(), null);
        }

        if (result is null)
        {
            // A null result from the helper run is reported as the user declining elevation.
            Message = L.Get("winapp.elevation.declined");
        }
        else if (result.Responses is [{ Ok: true }])
        {
            item.Update(item.Entry with { Enabled = enable });
            Message = null;
            return true;
        }
        else
        {
            Message = L.Get("winapp.elevation.failed");
        }
        // Every failed elevated path reaches this point and resets the item to its stored state.
        item.IsEnabled = item.Entry.Enabled;
        return false;
    }
}

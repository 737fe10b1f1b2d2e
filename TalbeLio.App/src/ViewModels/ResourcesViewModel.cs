/*
 * Captures a resource sample off the UI thread, turns its top-CPU and top-memory process lists
 * into display rows, and formats RAM, commit, network and unreadable-process counts as localized
 * text. MeasureCommand is gated on IsMeasuring, so it cannot start again while a capture is
 * running, and the finally block always clears that flag. A second command launches Task Manager
 * through the shell.
 */
namespace TalbeLio.App.ViewModels;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using TalbeLio.App.Services;
using TalbeLio.Windows.Platform.Performance;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

public sealed partial class ResourcesViewModel : ObservableObject
{
    /// <summary>
    /// Length of the sampling window handed to ResourceSampler.CaptureAsync on every measurement.
    /// </summary>
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(2);
    public ObservableCollection<ResourceRow> TopCpu { get; } = [];
    public ObservableCollection<ResourceRow> TopMemory { get; } = [];
    /// <summary>
    /// NotifyCanExecuteChangedFor makes MeasureCommand re-query CanMeasure whenever this flag
    /// flips, so the command disables during a capture and re-enables afterwards.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(MeasureCommand))] private bool _isMeasuring;
    [ObservableProperty] private string _windowText = string.Empty;
    [ObservableProperty] private string _memoryText = string.Empty;
    [ObservableProperty] private string _commitText = string.Empty;
    [ObservableProperty] private string _networkText = string.Empty;
    [ObservableProperty] private string _unreadableText = string.Empty;
    [ObservableProperty] private bool _hasSnapshot;

    private bool CanMeasure() => !IsMeasuring;

    [RelayCommand(CanExecute = nameof(CanMeasure))]
    private async Task MeasureAsync()
    {
        IsMeasuring = true;
        try
        {
            // Task.Run moves the capture onto the thread pool. Without ConfigureAwait(false), the
            // code after the await resumes in the caller's context, where the collections and
            // properties below are updated.
            var snapshot = await Task.Run(() => ResourceSampler.CaptureAsync(Window, 8));
            // The get-only collections are cleared and refilled rather than replaced, so bindings
            // keep the same instance.
            TopCpu.Clear();
            foreach (var process in snapshot.TopCpu)
            {
                var value = L.Format("winapp.resources.cpuValue",
                    ("value", process.CpuPercent.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)));
                // The third argument is the name and the formatted value joined by ", ".
                TopCpu.Add(new ResourceRow(process.Name, value, process.Name + ", " + value));
            }
            TopMemory.Clear();
            foreach (var process in snapshot.TopMemory)
            {
                var value = L.Bytes(process.PrivateBytes);
                TopMemory.Add(new ResourceRow(process.Name, value, process.Name + ", " + value));
            }
            WindowText = L.Format("winapp.resources.window", ("seconds", Math.Round(snapshot.Window.TotalSeconds, 1)), ("count", snapshot.ProcessesRead));
            // A NaN reading becomes the unavailable text instead of being cast to long. Only the
            // used figure is tested; the total is cast as it stands.
            MemoryText = double.IsNaN(snapshot.RamUsedBytes) ? L.Get("winapp.resources.unavailable")
                : L.Format("winapp.resources.memory", ("used", L.Bytes((long)snapshot.RamUsedBytes)), ("total", L.Bytes((long)snapshot.RamTotalBytes)));
            CommitText = double.IsNaN(snapshot.CommitUsedBytes) ? L.Get("winapp.resources.unavailable")
                : L.Format("winapp.resources.commit", ("used", L.Bytes((long)snapshot.CommitUsedBytes)), ("limit", L.Bytes((long)snapshot.CommitLimitBytes)));
            NetworkText = double.IsNaN(snapshot.NetworkBytesPerSecond) ? L.Get("winapp.resources.unavailable")
                : L.Format("winapp.resources.network", ("rate", L.Bytes((long)snapshot.NetworkBytesPerSecond)));
            // When no process was unreadable the text is empty.
            UnreadableText = snapshot.ProcessesUnreadable > 0 ? L.Format("winapp.resources.unreadable", ("count", snapshot.ProcessesUnreadable)) : string.Empty;
            // This is set only after every text above has been filled, so a failed capture leaves
            // the previous result's flag as it was.
            HasSnapshot = true;
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or UnauthorizedAccessException)
        {
            // Only these three exception types are caught; any other propagates. On failure the
            // rows and the other texts keep their previous values.
            WindowText = L.Get("winapp.resources.unavailable");
        }
        finally { IsMeasuring = false; }
    }

    [RelayCommand]
    private void OpenTaskManager()
    {
        // Process.Start can return null, hence the ?.Dispose, which releases the handle without
        // waiting for the process. A failed launch is swallowed.
        try { Process.Start(new ProcessStartInfo("taskmgr.exe") { UseShellExecute = true })?.Dispose(); }
        catch (Win32Exception) { }
    }
}

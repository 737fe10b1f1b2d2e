using System.Text.Json;
using TalbeLio.Core.Forecast;

namespace TalbeLio.Engine.Space;

/// <summary>
/// Per-volume free-space history behind the storage forecast: this file
/// holds free-space SAMPLES the forecast slope is fit on. At most one
/// sample per 20h per volume; burst sweeps and frequent status refreshes
/// should not form a misleading slope, so a recent sample inside the
/// minimum interval is kept rather than re-recorded. The history is
/// bounded per volume (prune), and a missing/corrupt file is an empty
/// history.
/// </summary>
public sealed class FreeSpaceHistory
{
    /// <summary>Upper bound on the samples kept per volume; older samples
    /// are pruned first.</summary>
    public const int MaxSamplesPerVolume = 400;

    /// <summary>
    /// Minimum gap between two recorded samples of one volume; a Record call sooner than this after
    /// the newest sample is dropped.
    /// </summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromHours(20);

    private readonly TimeProvider _time;
    private readonly object _gate = new();

    public FreeSpaceHistory(string path, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        Path = path;
    }

    public string Path { get; }

    /// <summary>One free-space sample: epoch time, free bytes, total
    /// bytes for the named volume (drive root).</summary>
    public sealed record Entry(string Volume, long T, long Free, long Total);

    /// <summary>
    /// Reads the whole file on every call, so each Samples or Record sees what the last successful
    /// write left on disk.
    /// </summary>
    private List<Entry> Load()
    {
        try
        {
            if (!File.Exists(Path)) return new List<Entry>();
            var entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(Path), Json)
                          ?? new List<Entry>();
            // Entries that could not come from Record (negative free, free above total, zero
            // total, no volume) are discarded on load.
            return entries.Where(e => e is not null && e.Free >= 0 && e.Total > 0
                                      && e.Free <= e.Total && !string.IsNullOrEmpty(e.Volume)).ToList();
        }
        // Corrupt/locked history degrades to "no history".
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { return new List<Entry>(); }
    }

    /// <summary>Fit-input samples for one volume, oldest first.</summary>
    public IReadOnlyList<FreeSpaceSample> Samples(string volume)
    {
        lock (_gate)
            return Load().Where(e => string.Equals(e.Volume, volume, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(e => e.T)
                         .Select(e => new FreeSpaceSample(e.T, e.Free, e.Total)).ToList();
    }

    /// <summary>Records a free-space sample if the minimum interval has
    /// passed since the newest sample for this volume (otherwise keeps
    /// the recent one). Returns whether a sample was recorded. Never
    /// throws on I/O.</summary>
    public bool Record(string volume, long freeBytes, long totalBytes)
    {
        // Inputs that could never be stored are rejected before the file is read, so they never
        // cost I/O.
        if (totalBytes <= 0 || freeBytes < 0 || freeBytes > totalBytes) return false;
        lock (_gate)
        {
            var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
            var all = Load();
            var existing = all.Where(e => string.Equals(e.Volume, volume, StringComparison.OrdinalIgnoreCase))
                              .OrderBy(e => e.T).ToList();
            // The interval is measured by _time only. A clock step
            // backward (now before the newest sample) must not permanently
            // suppress history, so only a sample within MinInterval AFTER
            // the newest one is suppressed; otherwise the sample is
            // recorded at the current time.
            if (existing.Count > 0)
            {
                var last = existing[^1].T;
                // Example: newest at 1,000,000 ms and now at 1,000,000 + 19h is skipped; 21h
                // later, or any time before the newest, is recorded.
                if (now - last < (long)MinInterval.TotalMilliseconds && now >= last) return false;
            }
            // This volume's entries are removed and re-added sorted and trimmed, so other volumes
            // keep their order and only this one moves to the end.
            all.RemoveAll(e => string.Equals(e.Volume, volume, StringComparison.OrdinalIgnoreCase));
            existing.Add(new Entry(volume, now, freeBytes, totalBytes));
            // Keeps the newest 400 samples of this volume, so the 401st record drops the oldest.
            all.AddRange(existing.TakeLast(MaxSamplesPerVolume));
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
                // Writing a side file and moving it over the history means a failed write leaves
                // the previous history in place.
                var tmp = Path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(all, Json));
                File.Move(tmp, Path, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { return false; }
        }
    }

    /// <summary>Records one sample and returns the forecast over the
    /// volume's accumulated history.</summary>
    public StorageForecast SampleAndForecast(string volume, long freeBytes, long totalBytes)
    {
        // The result is ignored: a suppressed or failed record still forecasts over the existing
        // samples.
        Record(volume, freeBytes, totalBytes);
        return StorageForecaster.Forecast(Samples(volume), 0, 0.95, StorageForecaster.MinSamples, StorageForecaster.MinSpanDays, StorageForecaster.MaxHorizonDays);
    }

    public void Clear()
    {
        lock (_gate)
            if (File.Exists(Path)) File.Delete(Path);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}

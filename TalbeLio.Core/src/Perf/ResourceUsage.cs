namespace TalbeLio.Core.Perf;

/// <summary>A point-in-time reading of one process's totals. Values are totals since process
/// start; CPU rates are computed from two of these.</summary>
public sealed record ProcessSample(
    int Pid,
    string Name,
    TimeSpan TotalCpu,
    long PrivateBytes,
    DateTimeOffset StartTime);

/// <summary>Per-process resource rates over a measurement window.</summary>
public sealed record ProcessUsage(
    int Pid,
    string Name,
    double CpuPercent,   // of ALL logical cores (0..100); NaN when the pid appeared after `before`
    long PrivateBytes);  // bytes

/// <summary>
/// Derives per-process CPU % and private memory from two process-total snapshots taken
/// <c>elapsed</c> apart. Pure: holds no process state.
/// </summary>
public static class ResourceUsage
{
    /// <summary>
    /// CPU% = (ΔTotalCpu ms) / (elapsed ms) / logicalCores * 100, clamped to [0,100]. A pid is
    /// only matched across snapshots when pid, process start time and name all agree, so a reused
    /// pid reads as a new process: CPU <c>NaN</c> (unknown). Returns an empty list for a
    /// non-positive window or core count.
    /// </summary>
    public static IReadOnlyList<ProcessUsage> Compute(
        IReadOnlyList<ProcessSample> before,
        IReadOnlyList<ProcessSample> after,
        TimeSpan elapsed,
        int logicalCores)
    {
        if (elapsed <= TimeSpan.Zero || logicalCores <= 0)
            return Array.Empty<ProcessUsage>();

        // Keyed by pid and start time so a reused pid is not matched; TryAdd keeps the first
        // sample if a key repeats.
        var prev = new Dictionary<(int Pid, DateTimeOffset Start), ProcessSample>();
        foreach (var s in before)
            prev.TryAdd((s.Pid, s.StartTime), s);

        var list = new List<ProcessUsage>(after.Count);
        foreach (var s in after)
        {
            double cpu = double.NaN;
            // A name mismatch or a CPU total that went down leaves CPU as NaN instead of producing
            // a negative or bogus rate.
            if (prev.TryGetValue((s.Pid, s.StartTime), out var p) &&
                s.TotalCpu >= p.TotalCpu &&
                string.Equals(s.Name, p.Name, StringComparison.Ordinal)) // same process identity
            {
                var deltaMs = (s.TotalCpu - p.TotalCpu).TotalMilliseconds;
                // Example: 500 ms CPU over a 1000 ms window on 4 cores gives 12.5%.
                cpu = Math.Clamp(deltaMs / elapsed.TotalMilliseconds / logicalCores * 100.0, 0, 100);
            }

            // Negative memory readings are reported as 0.
            list.Add(new ProcessUsage(s.Pid, s.Name, cpu, Math.Max(0L, s.PrivateBytes)));
        }
        return list;
    }

    /// <summary>Top-N by CPU, descending — NaN CPU (new/reused pid) is left out. Ties → name.</summary>
    public static IReadOnlyList<ProcessUsage> TopByCpu(IEnumerable<ProcessUsage> usage, int n)
    {
        // NaN is removed first so it never sorts among real values.
        return usage
            .Where(u => !double.IsNaN(u.CpuPercent))
            .OrderByDescending(u => u.CpuPercent)
            .ThenBy(u => u.Name, StringComparer.Ordinal)
            .Take(n)
            .ToList();
    }

    /// <summary>Top-N by private bytes, descending — always known. Ties → name.</summary>
    public static IReadOnlyList<ProcessUsage> TopByMemory(IEnumerable<ProcessUsage> usage, int n)
    {
        return usage
            .OrderByDescending(u => u.PrivateBytes)
            .ThenBy(u => u.Name, StringComparer.Ordinal)
            .Take(n)
            .ToList();
    }

    /// <summary>
    /// Read/write rate from two cumulative counter readings and their window: per second, or
    /// <c>NaN</c> for a non-positive elapsed window or an implausible counter reset (after &lt;
    /// before).
    /// </summary>
    public static double RatePerSecond(long before, long after, TimeSpan elapsed) =>
        elapsed <= TimeSpan.Zero || after < before
            ? double.NaN
            : (after - before) / elapsed.TotalSeconds;
}

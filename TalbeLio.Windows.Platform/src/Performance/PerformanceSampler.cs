using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using TalbeLio.Windows.Platform.Native;

namespace TalbeLio.Windows.Platform.Performance;

/// <summary>
/// System counters (total CPU idle time, disk latency) via PDH plus physical RAM in use.
/// Sampled on demand only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PerformanceSampler : IDisposable
{
    private readonly SafePdhQueryHandle _query;
    private readonly nint _cpuIdle;
    private readonly nint _disk;

    public PerformanceSampler()
    {
        Check(NativeMethods.PdhOpenQuery(null, nint.Zero, out _query), "PdhOpenQuery");
        Check(NativeMethods.PdhAddEnglishCounter(_query, @"\Processor(_Total)\% Idle Time", nint.Zero, out _cpuIdle), "cpu counter");
        Check(NativeMethods.PdhAddEnglishCounter(_query, @"\PhysicalDisk(_Total)\Avg. Disk sec/Transfer", nint.Zero, out _disk), "disk counter");
        // rate counters need a first collect before values are valid
        NativeMethods.PdhCollectQueryData(_query);
    }

    /// <summary>Takes <paramref name="count"/> system samples over time.</summary>
    public async Task<IReadOnlyList<PerfSample>> SampleAsync(
        int count, TimeSpan interval, CancellationToken ct = default)
    {
        var samples = new List<PerfSample>(count);
        for (var i = 0; i < count; i++)
        {
            await Task.Delay(interval, ct).ConfigureAwait(false);
            if (NativeMethods.PdhCollectQueryData(_query) != 0)
            {
                continue; // skip a bad window rather than inventing a value
            }
            var cpuIdle = Read(_cpuIdle);
            // PhysicalDisk reports seconds per transfer → convert to milliseconds
            var disk = Read(_disk) * 1000.0;
            samples.Add(new PerfSample(DateTimeOffset.UtcNow, cpuIdle, RamUsedBytes(), disk));
        }
        return samples;
    }

    public static double RamUsedBytes()
    {
        var status = new NativeMethods.MEMORYSTATUSEX
        {
            dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>(),
        };
        if (!NativeMethods.GlobalMemoryStatusEx(ref status))
        {
            return double.NaN;
        }
        return (double)status.ullTotalPhys - status.ullAvailPhys;
    }

    private static double Read(nint counter)
    {
        // PDH_FMT_DOUBLE | PDH_FMT_NOCAP100
        var result = NativeMethods.PdhGetFormattedCounterValue(
            counter, 0x8200u, out _, out var value);
        // PDH can succeed overall while reporting an error for this counter instance;
        // only a clean instance status is a real reading
        return result != 0 || value.CStatus != 0u ? double.NaN : value.doubleValue;
    }

    private static void Check(uint status, string what)
    {
        if (status != 0)
        {
            throw new InvalidOperationException($"{what} failed: 0x{status:X8}");
        }
    }

    public void Dispose() => _query.Dispose();
}

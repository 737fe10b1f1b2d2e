/*
 * Measures what used the machine over a time window. It reads every process and the summed network
 * byte counters, waits, then reads both again. The two readings and the measured elapsed time go
 * to ResourceUsage, which produces per-process rates and top lists. RAM and commit figures come
 * from one GlobalMemoryStatusEx call made after the wait.
 */
using System.Runtime.Versioning;
using TalbeLio.Windows.Platform.Native;

namespace TalbeLio.Windows.Platform.Performance;

/// <summary>
/// Collects a diagnostic resource window: top CPU/memory consumers, aggregate network rate,
/// and a top-level RAM environment summary.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ResourceSampler
{
    public static async Task<ResourceSnapshot> CaptureAsync(
        TimeSpan window, int top = 8, CancellationToken ct = default)
    {
        var (before, unreadable0) = ReadProcesses();
        var net0 = NetworkBytes();
        // Elapsed time is measured rather than taken from the window, because the delay and the
        // second reads can run longer; rates are then computed over the real interval.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // Cancellation throws here, before the second reading, so no snapshot is built.
        await Task.Delay(window, ct).ConfigureAwait(false);

        var (after, unreadable1) = ReadProcesses();
        var net1 = NetworkBytes();
        var elapsed = sw.Elapsed;

        var usage = Core.Perf.ResourceUsage.Compute(before, after, elapsed, Environment.ProcessorCount);

        // dwLength must hold the structure size before the call.
        var mem = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
        var memOk = NativeMethods.GlobalMemoryStatusEx(ref mem);

        // Unreadable counts take the larger of the two passes, not their sum, so if the same 3
        // processes fail both times the count is 3, not 6; the RAM and commit fields become NaN
        // when GlobalMemoryStatusEx fails.
        return new ResourceSnapshot(
            Window: elapsed,
            TopCpu: Core.Perf.ResourceUsage.TopByCpu(usage, top),
            TopMemory: Core.Perf.ResourceUsage.TopByMemory(usage, top),
            ProcessesRead: after.Count,
            ProcessesUnreadable: Math.Max(unreadable0, unreadable1),
            NetworkBytesPerSecond: Core.Perf.ResourceUsage.RatePerSecond(net0, net1, elapsed),
            RamUsedBytes: memOk ? (double)mem.ullTotalPhys - mem.ullAvailPhys : double.NaN,
            RamTotalBytes: memOk ? mem.ullTotalPhys : double.NaN,
            CommitUsedBytes: memOk ? (double)mem.ullTotalPageFile - mem.ullAvailPageFile : double.NaN,
            CommitLimitBytes: memOk ? mem.ullTotalPageFile : double.NaN);
    }

    /// <summary>Processes exit while we read them, so every per-process access is guarded.</summary>
    private static (List<Core.Perf.ProcessSample> Samples, int Unreadable) ReadProcesses()
    {
        var list = new List<Core.Perf.ProcessSample>();
        var unreadable = 0;
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    // Process ID 0 is the System Idle Process on Windows, whose details cannot be
                    // read like those of a normal process.
                    if (p.Id == 0)
                    {
                        continue; // no meaningful process
                    }
                    list.Add(new Core.Perf.ProcessSample(
                        p.Id, p.ProcessName, p.TotalProcessorTime, p.PrivateMemorySize64, p.StartTime));
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                    or InvalidOperationException or NotSupportedException or UnauthorizedAccessException)
                {
                    unreadable++; // exited or protected between enumeration and access
                }
            }
        }
        return (list, unreadable);
    }

    private static long NetworkBytes()
    {
        long total = 0;
        try
        {
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are down, loopback or tunnel are skipped; for each remaining
                // interface, received and sent bytes are added, so 1,000 received and 500 sent
                // adds 1,500.
                if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up ||
                    nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                var stats = nic.GetIPStatistics();
                total += stats.BytesReceived + stats.BytesSent;
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
            // On failure the whole total becomes 0, including bytes already summed from earlier
            // interfaces.
            return 0;
        }
        return total;
    }
}

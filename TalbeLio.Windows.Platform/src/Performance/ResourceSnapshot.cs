using System.Runtime.Versioning;
using TalbeLio.Core.Perf;

namespace TalbeLio.Windows.Platform.Performance;

/// <summary>
/// A genuinely time-sampled answer to "what is using this machine right now",
/// not lifetime counters.
/// </summary>
public sealed record ResourceSnapshot(
    TimeSpan Window,
    IReadOnlyList<ProcessUsage> TopCpu,
    IReadOnlyList<ProcessUsage> TopMemory,
    int ProcessesRead,
    int ProcessesUnreadable,
    double NetworkBytesPerSecond,
    double RamUsedBytes,
    double RamTotalBytes,
    double CommitUsedBytes,
    double CommitLimitBytes);

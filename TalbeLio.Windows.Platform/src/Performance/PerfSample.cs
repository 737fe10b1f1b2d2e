namespace TalbeLio.Windows.Platform.Performance;

/// <summary>
/// One system sample. <see cref="CpuIdlePct"/> is the share of processor time spent idle (the
/// <c>cpu-idle-pct</c> metric), so higher is better.
/// </summary>
public sealed record PerfSample(DateTimeOffset When, double CpuIdlePct, double RamUsedBytes, double DiskLatencyMs);

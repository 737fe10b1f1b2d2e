namespace TalbeLio.Core.Perf;

/// <summary>
/// Metric names captured by the performance suite into metrics.jsonl.
/// Names are fixed slugs; add one here first, the same way the error
/// catalog grows.
/// </summary>

public static class MetricNames
{
    /// <summary>
    /// These strings are the names written into metrics.jsonl, not labels; changing one changes the
    /// recorded key.
    /// </summary>
    public const string BootMs = "boot-ms";
    public const string LoginSettleMs = "login-settle-ms";
    /// <summary>
    /// The one higher-is-better metric; LowerIsBetter returns false for it.
    /// </summary>
    public const string CpuIdlePct = "cpu-idle-pct";
    public const string RamUsedBytes = "ram-used-bytes";
    public const string DiskLatencyMs = "disk-latency-ms";
    public const string StartupAppCount = "startup-app-count";
    public const string AppLaunchMs = "app-launch-ms";

    /// <summary>
    /// UnitOf gives "ms" to any name it does not list, so a new metric in another unit also needs
    /// an arm there.
    /// </summary>
    public static readonly string[] All =
        [BootMs, LoginSettleMs, CpuIdlePct, RamUsedBytes, DiskLatencyMs, StartupAppCount, AppLaunchMs];

    /// <summary>
    /// The unit the harness writes into metrics.jsonl per metric, so a wrong
    /// unit can never silently mislabel a verdict.
    /// </summary>
    public static string UnitOf(string metric) => metric switch
    {
        CpuIdlePct => "%",
        RamUsedBytes => "bytes",
        StartupAppCount => "count",
        _ => "ms",
    };

    /// <summary>
    /// Whether a metric improves as it goes down: every metric but <see cref="CpuIdlePct"/>.
    /// <see cref="PerfVerdictOptions.HigherIsBetter"/> can also set the higher-is-better case per call.
    /// Kept as a per-metric predicate, not a constant, so a change is one line here without
    /// rewriting callers.
    /// </summary>
    public static bool LowerIsBetter(string metric) => metric != CpuIdlePct;
}

    /// <summary>
    /// Thresholds for one metric's verdict.
    /// </summary>
    public sealed class PerfVerdictOptions
    {
        public int MinSamples { get; init; } = 5;
        /// <summary>
        /// Significance level for the before/after comparison, 0.05 by default.
        /// </summary>
        public double Alpha { get; init; } = 0.05;
        /// <summary>
        /// A fraction, not a percentage: 0.05 means a 5 % change of the median.
        /// </summary>
        public double MinRelativeChange { get; init; } = 0.05;

        /// <summary>
        /// Set at the call site per metric; CPU idle is the metric where
        /// higher is better.
        /// </summary>
        public bool HigherIsBetter { get; init; }
    }

/// <summary>
/// The verdict for one metric, comparing the before and after medians.
/// </summary>
public sealed record PerfEvaluation(
    string Metric,
    string Verdict,
    double? BeforeMedian,
    double? AfterMedian,
    int Samples,
    string Explanation,
    double? RelativeChange = null,
    double? PValue = null);

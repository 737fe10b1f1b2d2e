/*
 * Measures system performance and shows a before/after comparison table. MeasureAsync collects CPU
 * idle, RAM and disk latency samples over time, counts enabled startup apps, and reads recent boot
 * records. The baseline command saves those samples and a timestamp to settings, while the after
 * command only displays its samples against the saved baseline. Render rebuilds Rows for every
 * metric in MetricNames.All from PerfVerdictCalculator's evaluation. IsMeasuring blocks both
 * commands while a measurement is running.
 */
using System.Collections.ObjectModel;
using TalbeLio.App.Services;
using TalbeLio.Core.Perf;
using TalbeLio.Windows.Platform;
using TalbeLio.Windows.Platform.Performance;
using TalbeLio.Windows.Platform.Startup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TalbeLio.App.ViewModels;

/// One row of the Performance table — carries its own automation name so the
/// summary is read whole, not cell by cell.
public sealed record MetricRow(
    string Name,
    string Before,
    string After,
    string Samples,
    string Verdict,
    string VerdictDescription)
{
    public string AutomationName => $"{Name}: {Before} → {After}, {VerdictDescription}";
}

// Ten samples a side at a one-second interval, boot history selected by the
// baseline timestamp, and the two-step measurement a user judges a change by.
public sealed partial class PerformanceViewModel : ObservableObject
{
    private const int Samples = 10;
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    public ObservableCollection<MetricRow> Rows { get; } = new();

    /// <summary>
    /// Changing IsMeasuring re-queries CanMeasure for both commands, so a second measurement cannot
    /// start while one is in progress.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MeasureBaselineCommand), nameof(MeasureAfterCommand))]
    private bool _isMeasuring;

    [ObservableProperty]
    private string? _status;

    [ObservableProperty]
    private string _baselineText = string.Empty;

    /// <summary>
    /// Rendering with no after samples shows the stored baseline and an empty after column as soon
    /// as the page opens.
    /// </summary>
    public PerformanceViewModel() => Render(null);

    private bool CanMeasure() => !IsMeasuring;

    [RelayCommand(CanExecute = nameof(CanMeasure))]
    private async Task MeasureBaselineAsync()
    {
        var samples = await MeasureAsync();
        // A null result means the sampler failed, so the stored baseline is left untouched.
        if (samples is null) return;
        var settings = AppServices.Current.Settings;
        settings.Current.PerfBaseline = samples;
        // This timestamp also becomes the cutoff for boot records in every later measurement.
        settings.Current.PerfBaselineAt = DateTimeOffset.Now;
        settings.Save();
        // A fresh baseline has no after measurement to compare against yet, so the table is
        // rebuilt with none.
        Render(null);
    }

    [RelayCommand(CanExecute = nameof(CanMeasure))]
    private async Task MeasureAfterAsync()
    {
        var samples = await MeasureAsync();
        // After samples are never saved, so they are lost once the table is rendered again.
        if (samples is not null) Render(samples);
    }

    private async Task<Dictionary<string, List<double>>?> MeasureAsync()
    {
        IsMeasuring = true;
        Status = L.Get("app.performance.measuring");
        try
        {
            using var sampler = new PerformanceSampler();
            var fresh = await sampler.SampleAsync(Samples, Interval);

            var samples = new Dictionary<string, List<double>>
            {
                ["cpu-idle-pct"] = fresh.Select(x => x.CpuIdlePct).ToList(),
                ["ram-used-bytes"] = fresh.Select(x => x.RamUsedBytes).ToList(),
                ["disk-latency-ms"] = fresh.Select(x => x.DiskLatencyMs).ToList(),
                ["startup-app-count"] =
                    [StartupApps.Enumerate().Count(e => e.Enabled)],
            };

            // Boot measurements count only when taken against this very
            // baseline — a boot timed after, under different conditions, is not
            // evidence of it.
            var baselineAt = AppServices.Current.Settings.Current.PerfBaselineAt;
            var boot = BootPerformance.ReadRecent(20);
            // The timestamp is still the previous baseline's while a new baseline is being
            // measured, because it is only updated after this method returns. When no baseline
            // exists, every boot record read is kept.
            samples["boot-ms"] = boot
                .Where(b => baselineAt is null || b.When >= baselineAt)
                .Select(b => b.BootMs)
                .ToList();
            samples["login-settle-ms"] = boot
                .Where(b => baselineAt is null || b.When >= baselineAt)
                .Select(b => b.PostBootMs)
                .ToList();

            Status = L.Get("app.performance.sameConditions");
            return samples;
        }
        catch (InvalidOperationException)
        {
            // Only InvalidOperationException is turned into a status message. Other exceptions
            // propagate, and the finally block still clears IsMeasuring.
            Status = L.Get("app.performance.verdict.notMeasured.description");
            return null;
        }
        finally
        {
            IsMeasuring = false;
        }
    }

    private void Render(Dictionary<string, List<double>>? after)
    {
        Rows.Clear();
        var settings = AppServices.Current.Settings.Current;
        var baseline = settings.PerfBaseline;
        BaselineText = settings.PerfBaselineAt is { } at
            ? L.Format("winapp.perf.baselineAt", ("time", at.ToLocalTime().ToString("g")))
            : L.Get("winapp.perf.noBaseline");

        foreach (var metric in MetricNames.All)
        {
            // A metric missing from either side becomes an empty list, so the calculator is never
            // given null.
            var before = baseline.GetValueOrDefault(metric) ?? new List<double>();
            var afterSamples = after?.GetValueOrDefault(metric) ?? new List<double>();
            var e = PerfVerdictCalculator.Evaluate(metric, before, afterSamples);

            // Any verdict string outside these four is shown as not measured.
            var verdictKey = e.Verdict switch
            {
                "improved" => "improved",
                "regressed" => "regressed",
                "no-change" => "noChange",
                "inconclusive" => "inconclusive",
                _ => "notMeasured",
            };
            // Converts the kebab-case metric to camelCase for the key, for example "cpu-idle-pct"
            // becomes "app.performance.metric.cpuIdlePct".
            var metricKey = "app.performance.metric." +
                string.Concat(metric.Split('-').Select((p, i) => i == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));
            Rows.Add(new MetricRow(
                Name: L.Get(metricKey),
                Before: Fmt(e.BeforeMedian, metric),
                After: Fmt(e.AfterMedian, metric),
                Samples: L.Format("winapp.perf.samples", ("count", e.Samples)),
                Verdict: e.Verdict,
                VerdictDescription: L.Get("app.performance.verdict." + verdictKey + ".description")));
        }
    }

    private static string Fmt(double? v, string metric)
    {
        // A missing or NaN median is shown as a dash rather than a number.
        if (v is null || double.IsNaN(v.Value)) return "—";
        // Bytes are stored as a count: a user sees a size, never bytes.
        if (metric == "ram-used-bytes") return L.Bytes((long)v.Value);
        // The format keeps at most one decimal, so 12.34 becomes "12.3" followed by the metric's
        // unit.
        return $"{v:0.#} {MetricNames.UnitOf(metric)}";
    }
}

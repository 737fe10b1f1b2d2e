using System.Collections.Immutable;
using System.Globalization;

namespace TalbeLio.Core.Forecast;

/// <summary>
/// Estimates when an observed drive will run out of space from its recent
/// free-space history. Pure and I/O-free.
///
/// Non-negotiable honesty rule: a prediction is reported ONLY when the drive's
/// free space has a statistically supported, meaningful downward trend. Anything
/// else yields an honest "cannot say" outcome — nothing is ever invented.
///
/// The model is a Theil–Sen regression, the robust standard for sparse,
/// non-Gaussian capacity data because it tolerates outliers and requires no
/// normal-distribution assumption: the slope is the median of all pairwise
/// slopes, and
/// the confidence interval comes from the normal approximation of Kendall's S.
/// All arithmetic is float64 to keep the TypeScript fixtures byte-comparable.
/// </summary>
public static class StorageForecaster
{
    public const int MinSamples = 7;
    public const double MinSpanDays = 3;
    public const double MaxHorizonDays = 3650;          // ~10 years: further is misleading
    private const double DayMs = 24.0 * 3600.0 * 1000.0;
    private const double MaxSafeInteger = 9007199254740991d;
    public const long MaxTimeMs = 8640000000000000L;
    public const double MinResultMs = -62135596800000d;
    public const double MaxResultMs = 253402300799999d;

    /// <summary>
    /// Unrecognized confidence levels fall back to the 95% two-sided z value, so only 0.90 and 0.99
    /// select different intervals.
    /// </summary>
    private static double Z(double confidence) => confidence switch
    {
        0.90 => 1.6448536269514722,
        0.99 => 2.5758293035489004,
        _ => 1.959963984540054
    };

    /// <summary>
    /// JavaScript-style <c>Math.round</c>: round half toward +Infinity, so -0.5 -> 0
    /// and 2.5 -> 3 (unlike AwayFromZero). Required for byte-identical parity.
    /// </summary>
    public static double JsRound(double x)
    {
        // NaN and infinities pass through unchanged; Math.Floor would keep them non-finite anyway.
        if (!double.IsFinite(x)) return x;
        double f = Math.Floor(x);
        // Comparing the fractional part against 0.5 sends halves upward: -2.5 has floor -3 and
        // fraction 0.5, so it becomes -2.
        return (x - f) >= 0.5 ? f + 1.0 : f;
    }

    private static double Median(List<double> sorted)
    {
        int n = sorted.Count;
        // Empty input yields NaN rather than throwing; callers must pass a list that is already
        // sorted.
        if (n == 0) return double.NaN;
        int m = n >> 1;
        return n % 2 == 1 ? sorted[m] : (sorted[m - 1] + sorted[m]) / 2;
    }

    /// <summary>
    /// Theil-Sen with a Kendall-S-normal-approx CI. Returns null if the inputs
    /// are len-&lt;2, ragged, or there are no valid pairwise slopes.
    /// </summary>
    public static TheilSenFit? TheilSen(
        IReadOnlyList<double> x, IReadOnlyList<double> y, double confidence = 0.95)
    {
        int n = x.Count;
        // Mismatched lengths or fewer than two points leave no pair to fit, so the result is null
        // instead of an exception.
        if (n != y.Count || n < 2) return null;

        var slopes = new List<double>();
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                double dx = x[j] - x[i];
                // Pairs sharing an x value have no defined slope and are skipped, so N can be
                // smaller than n(n-1)/2.
                if (dx == 0) continue;
                slopes.Add((y[j] - y[i]) / dx);
            }
        }
        if (slopes.Count == 0) return null;
        slopes.Sort();
        double slope = Median(slopes);

        // The intercept is the median of y - slope*x, which keeps it as robust to outliers as the
        // slope.
        var residuals = x.Select((xi, i) => y[i] - slope * xi).ToList();
        residuals.Sort();
        double intercept = Median(residuals);

        int N = slopes.Count; // total valid pairwise slopes
        // Var(S) with no tie correction uses n, the point count, not N. For n=7 this is 7*6*19/18
        // = 44.33, so cn = 1.96*6.66 = 13.05 at 95%.
        double var = n * (n - 1.0) * (2.0 * n + 5) / 18.0;
        double cn = Z(confidence) * Math.Sqrt(var);
        double low = (N - cn) / 2;
        double high = (N + cn) / 2;
        // The rank bounds are 1-based, hence the -1. With N=21 and cn=13.05, low=3.97, which gives
        // floor 3 and slopes[2]. A bound that falls outside the sorted slopes becomes infinite.
        double lo = Math.Floor(low) >= 1 ? slopes[(int)Math.Floor(low) - 1] : double.NegativeInfinity;
        // For N=21, high=17.03, which gives ceil 18 and slopes[18]. When the ceiling reaches N,
        // the upper bound is +Infinity.
        double hi = Math.Ceiling(high) < N ? slopes[(int)Math.Ceiling(high)] : double.PositiveInfinity;

        return new TheilSenFit(slope, intercept, lo, hi, n);
    }

    private static double Round2(double x) => JsRound(x * 100) / 100;

    private static double FiniteRound(double x)
    {
        // Infinite CI bounds become ±2^53-1 so the output stays finite, as JSON serialization
        // requires.
        if (!double.IsFinite(x)) return x > 0 ? MaxSafeInteger : -MaxSafeInteger; // +Infinity->+max safe integer, otherwise ->-max safe integer
        return JsRound(x);
    }

    /// <summary>Forecast from raw samples. <paramref name="fullThresholdBytes"/> defaults to 0 (floor on free space).</summary>
    public static StorageForecast Forecast(
        IReadOnlyList<FreeSpaceSample> samples,
        double fullThresholdBytes = 0,
        double confidence = 0.95,
        int minSamples = MinSamples,
        double minSpanDays = MinSpanDays,
        double maxHorizonDays = MaxHorizonDays)
    {
        // Negative or NaN horizons fall back to the default, and larger values are capped at 3650
        // days.
        maxHorizonDays = maxHorizonDays >= 0 ? Math.Min(maxHorizonDays, MaxHorizonDays) : MaxHorizonDays;

        // 1-3. Validate input: drop negative free space / non-finite / out-of-range timestamps, sort ascending.
        List<FreeSpaceSample> clean = samples
            .Where(s => double.IsFinite(s.FreeBytes) && s.FreeBytes >= 0
                     && s.TimestampMs >= -MaxTimeMs && s.TimestampMs <= MaxTimeMs)
            .OrderBy(s => s.TimestampMs)
            .ToList();

        // 4. Collapse same-timestamp samples (keep last).
        var collapsed = new List<(long t, double free)>();
        foreach (FreeSpaceSample s in clean)
        {
            // Samples are already sorted, so equal timestamps sit next to each other, and the
            // later one overwrites the earlier.
            if (collapsed.Count > 0 && collapsed[^1].t == s.TimestampMs)
                collapsed[^1] = (s.TimestampMs, s.FreeBytes);
            else
                collapsed.Add((s.TimestampMs, s.FreeBytes));
        }

        int n = collapsed.Count;
        double spanDays = n > 0 ? (collapsed[^1].t - collapsed[0].t) / DayMs : 0;

        StorageForecast Incon(string reason, double? slope = null, double? lo = null, double? hi = null) =>
            new()
            {
                Status = ForecastStatus.Inconclusive, Reason = reason, Samples = n,
                SpanDays = Round2(spanDays), SlopeBytesPerDay = slope, CiLow = lo, CiHigh = hi
            };

        // This reports "invalid-samples" only when filtering removed every sample. Empty input
        // with nothing filtered falls through to "too-few-samples".
        if (clean.Count != samples.Count && n == 0) return Incon("invalid-samples");
        // The count is taken after dropping invalid samples and collapsing duplicates, so repeated
        // readings do not inflate it.
        if (n < minSamples) return Incon("too-few-samples");
        if (spanDays < minSpanDays) return Incon("span-too-short");

        // 5. Epoch-shift: t=0 at first sample (keeps x small and precise).
        long t0 = collapsed[0].t;
        // x is measured in days from the first sample, so slopes are bytes per day.
        var x = collapsed.Select(s => (s.t - t0) / DayMs).ToList();
        var y = collapsed.Select(s => s.free).ToList();

        TheilSenFit? fit = TheilSen(x, y, confidence);
        // This is reachable only when every x is equal, and the span check above already excludes
        // that.
        if (fit is null) return Incon("invalid-samples");

        double slopeR = JsRound(fit.Slope);          // JavaScript Math.round: half toward +inf
        double? ciLo = FiniteRound(fit.CiLow);
        double? ciHi = FiniteRound(fit.CiHigh);

        // 6. Upward/flat trend → truthful "no decline" (not an error).
        if (fit.CiLow >= 0)
            return new StorageForecast
            {
                Status = ForecastStatus.NotDeclining, Samples = n, SpanDays = Round2(spanDays),
                SlopeBytesPerDay = slopeR, CiLow = ciLo, CiHigh = ciHi
            };

        // 7. Non-declining (CI spans zero) → cannot-say.
        if (!(fit.CiHigh < 0)) return Incon("low-confidence", slopeR, ciLo, ciHi);

        // 9. Declining: project time until free space falls to the threshold (floored at 0).
        double tLast = x[n - 1];
        // The fitted line can go below zero, so it is clamped at 0 before the remaining room is
        // computed.
        double fittedAtLast = Math.Max(0, fit.Intercept + fit.Slope * tLast);
        double roomBytes = Math.Max(0, fittedAtLast - fullThresholdBytes);

        // Division is by the negated slope, so a steeper decline gives fewer days. A slope of
        // exactly 0 would give Infinity, which matters only for the CI bounds.
        double Days(double s) => roomBytes / -s; // s<0 here

        double daysEst = Days(fit.Slope);
        double daysFast = Days(fit.CiLow);   // larger decline rate => sooner
        // The lower CI bound is the steepest decline, so it gives the earliest date; the upper
        // bound gives the latest.
        double daysSlow = Days(fit.CiHigh);

        // 10. Beyond the horizon → not a credible near-term prediction.
        if (daysEst > maxHorizonDays) return Incon("beyond-horizon", slopeR, ciLo, ciHi);

        // Reconstruct the full-date as an epoch offset, well within JS Date range.
        double millisecondsEpoch = collapsed[^1].t + (daysEst * DayMs);
        // The check limits the date to the DateTimeOffset range of years 0001 to 9999, so
        // FromUnixTimeMilliseconds cannot throw.
        if (!double.IsFinite(millisecondsEpoch) || millisecondsEpoch < MinResultMs
                                                || millisecondsEpoch > MaxResultMs)
            return Incon("invalid-samples"); // defensive net; unreachable with horizon clamp
        long fullTime = (long)Math.Truncate(millisecondsEpoch);
        string fullAt = DateTimeOffset.FromUnixTimeMilliseconds(fullTime)
            .UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        return new StorageForecast
        {
            Status = ForecastStatus.Forecast,
            ConfidenceLevel = confidence,
            Samples = n,
            SpanDays = Round2(spanDays),
            SlopeBytesPerDay = slopeR,
            CiLow = ciLo,
            CiHigh = ciHi,
            FittedFreeBytes = JsRound(fittedAtLast),
            DaysEstimate = Math.Floor(daysEst),
            DaysEarliest = Math.Floor(daysFast),
            DaysLatest = double.IsFinite(daysSlow) ? Math.Floor(Math.Min(daysSlow, maxHorizonDays * 10)) : maxHorizonDays * 10,
            FullAt = fullAt
        };
    }
}

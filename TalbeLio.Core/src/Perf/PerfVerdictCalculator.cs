/*
 * Scores a before/after pair of benchmark samples and returns a verdict string with both medians,
 * the relative change and a p-value. Evaluate drops non-finite samples, checks sample counts,
 * computes the relative change of medians and a Mann–Whitney p-value, then picks a verdict from
 * significance, size and spread. MannWhitney takes an exact path through ExactUCounts when there
 * are no ties and the size product is small, else a normal approximation through NormCdf.
 */
namespace TalbeLio.Core.Perf;

/// <summary>
/// Pure statistical scoring of a before/after pair of benchmark samples. Uses a
/// Mann–Whitney U test so a single outlier run cannot manufacture an improvement.
/// </summary>
public static class PerfVerdictCalculator
{
    public static PerfEvaluation Evaluate(
        string metric,
        IReadOnlyList<double> before,
        IReadOnlyList<double> after,
        PerfVerdictOptions? options = null)
    {
        var opt = options ?? new PerfVerdictOptions();
        // The floor of 3 holds even when options ask for fewer.
        int minSamples = Math.Max(3, opt.MinSamples);

        // NaN and infinities are dropped first, so counts and medians see only finite values.
        double[] b = before.Where(double.IsFinite).ToArray();
        double[] a = after.Where(double.IsFinite).ToArray();
        int n = Math.Min(b.Length, a.Length);

        // A side with samples still reports its median, so a baseline shows before any after run.
        if (b.Length == 0 || a.Length == 0)
            return new PerfEvaluation(metric, "not-measured", b.Length == 0 ? null : Median(b),
                a.Length == 0 ? null : Median(a), n, "missing samples", null, null);

        double mb = Median(b), ma = Median(a);
        if (b.Length < minSamples || a.Length < minSamples)
            return new PerfEvaluation(metric, "inconclusive", mb, ma, n,
                $"need >= {minSamples} samples on each side", null, null);

        // Relative change of medians against the before median, e.g. 100 to 90 gives -0.1; a zero
        // baseline gives 0 or a signed infinity.
        double? rel = mb == 0 ? (ma == 0 ? 0 : double.PositiveInfinity * Math.Sign(ma)) : (ma - mb) / Math.Abs(mb);
        double p = MannWhitney(b, a);

        bool higherBetter = opt.HigherIsBetter || !MetricNames.LowerIsBetter(metric);
        // Determine whether the change is better given direction.
        bool isBetterDirection = higherBetter ? (rel.GetValueOrDefault() > 0) : (rel.GetValueOrDefault() < 0);

        bool significant = p < opt.Alpha;
        // An infinite relative change always counts as big.
        bool big = Math.Abs(rel.GetValueOrDefault()) >= opt.MinRelativeChange;

        if (significant && big)
        {
            string v = isBetterDirection ? "improved" : "regressed";
            return new PerfEvaluation(metric, v, mb, ma, n, "significant and above threshold", rel, p);
        }

        // Noise check: spread (MAD) relative to the before median.
        double mad = Math.Max(Mad(b), Mad(a));
        // The spread test passes when the larger MAD, relative to the before median (or 1 when it
        // is zero), stays below twice the threshold plus the observed change.
        double noiseFloor = 2.0 * opt.MinRelativeChange + Math.Abs(rel.GetValueOrDefault());
        if (Math.Abs(rel.GetValueOrDefault()) < opt.MinRelativeChange &&
            Math.Abs(mad / (Math.Abs(mb) is 0 ? 1 : Math.Abs(mb))) < noiseFloor)
            return new PerfEvaluation(metric, "no-change", mb, ma, n, "change below threshold", rel, p);

        // Reached with a significant p only when the change is below the threshold, given the
        // branch above.
        if (significant)
            return new PerfEvaluation(metric, "no-change", mb, ma, n, "significant but below practical threshold", rel, p);

        return new PerfEvaluation(metric, "inconclusive", mb, ma, n, "difference not statistically significant", rel, p);
    }

    /// <summary>Median of a sample (mean of the two middle values for even counts).</summary>
    public static double Median(IReadOnlyList<double> values)
    {
        var v = values.OrderBy(x => x).ToArray();
        int count = v.Length;
        if (count == 0) return double.NaN;
        // Sorted copy, e.g. {3,1,2,4} gives (2+3)/2 = 2.5.
        return count % 2 == 1 ? v[(count - 1) / 2] : (v[count / 2 - 1] + v[count / 2]) / 2.0;
    }

    public static double Mad(IReadOnlyList<double> xs)
    {
        var m = Median(xs);
        // Median absolute deviation from the median; NaN for an empty sample.
        return Median(xs.Select(x => Math.Abs(x - m)).ToArray());
    }

    /// <summary>
    /// Two-sided Mann–Whitney U p-value.
    /// </summary>
    public static double MannWhitney(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        int na = a.Count, nb = b.Count;
        var combined = a.Select(v => (v, g: 0)).Concat(b.Select(v => (v, g: 1))).OrderBy(x => x.v).ToArray();
        double[] ranks = new double[combined.Length];
        double tieTerm = 0; bool hasTies = false;
        // Tied values share the mean of their 1-based positions, e.g. values at positions 2 and 3
        // both get rank 3.5; each tie group of size t adds t³−t for the variance correction.
        for (int i = 0; i < combined.Length;)
        {
            int j = i;
            while (j + 1 < combined.Length && combined[j + 1].v == combined[i].v) j++;
            double rank = (i + j) / 2.0 + 1.0;
            for (int k = i; k <= j; k++) ranks[k] = rank;
            int t = j - i + 1;
            if (t > 1) { hasTies = true; tieTerm += Math.Pow(t, 3) - t; }
            i = j + 1;
        }

        double r1 = 0;
        for (int i = 0; i < combined.Length; i++)
            if (combined[i].g == 0) r1 += ranks[i];

        double u1 = r1 - na * (na + 1) / 2.0;
        // The smaller of the two U statistics, so the lower tail is used for a two-sided test.
        double umin = Math.Min(u1, na * (double)nb - u1);

        if (!hasTies && na * nb <= 2500)
        {
            var counts = ExactUCounts(na, nb);
            double total = counts.Sum();
            double cum = 0;
            for (int k = 0; k <= (int)Math.Floor(umin); k++) cum += counts[k];
            // Example: {1,2,3} against {4,5,6} gives U=0, one arrangement of 20, p = 2·1/20 = 0.1.
            return Math.Min(1.0, 2.0 * cum / total);
        }

        // Normal approximation.
        int nTotal = na + nb;
        double mean = (double)na * nb / 2.0;
        double variance = (double)na * nb / 12.0 * (nTotal + 1 - tieTerm / (nTotal * (double)(nTotal - 1)));
        if (variance == 0) return 1.0;
        // Uses a 0.5 continuity correction; negative z is clamped to 0, giving p = 1.
        double z = (Math.Abs(u1 - mean) - 0.5) / Math.Sqrt(variance);
        return Math.Min(1.0, 2.0 * (1.0 - NormCdf(Math.Max(0, z))));
    }

    /// <summary>
    /// Counts orderings of n1 and n2 items by U: an A item placed last sits above all j B items and
    /// adds j, while a B item adds nothing.
    /// </summary>
    private static double[] ExactUCounts(int n1, int n2)
    {
        int max = n1 * n2;
        var dp = new double[n2 + 1][];
        for (int j = 0; j <= n2; j++) { dp[j] = new double[max + 1]; dp[j][0] = 1; }

        for (int i = 1; i <= n1; i++)
        {
            var next = new double[n2 + 1][];
            for (int j = 0; j <= n2; j++) next[j] = new double[max + 1];
            next[0][0] = 1;
            for (int j = 1; j <= n2; j++)
                for (int u = 0; u <= max; u++)
                {
                    double viaB = u - j >= 0 ? dp[j][u - j] : 0;
                    next[j][u] = viaB + next[j - 1][u];
                }
            dp = next;
        }
        return dp[n2];
    }

    private static double NormCdf(double z)
    {
        double t = 1.0 / (1.0 + 0.3275911 * Math.Abs(z) / Math.Sqrt(2));
        double y = 1.0 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t + 0.254829592) *
                   t * Math.Exp(-(z * z) / 2);
        // Maps the error-function approximation y back to the normal CDF by symmetry.
        return z >= 0 ? (1.0 + y) / 2 : (1.0 - y) / 2;
    }
}

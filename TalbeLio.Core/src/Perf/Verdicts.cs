namespace TalbeLio.Core.Perf;

/// <summary>
/// The verdict strings for a measured metric/sample pair.
/// </summary>
public static class Verdicts
{
    /// <summary>
    /// Outcome strings for a metric comparison.
    /// </summary>
    public const string Improved = "improved";
    public const string NoChange = "no-change";
    public const string Regressed = "regressed";
    public const string NotMeasured = "not-measured";
    public const string Inconclusive = "inconclusive";
}

using System.Numerics;

namespace TalbeLio.Core.Link;

/// <summary>Log2 quantization: 0 for 0; bucket b>0 = [2^(b-1), 2^b); capped at `cap`.</summary>
public static class RuleEffectivenessBuckets
{
    /// <summary>
    /// With cap 20, any n of 2^19 or more falls into bucket 20.
    /// </summary>
    public const int ItemsBucketCap = 20; // [2^19, ∞) shares the top bucket
    public const int BytesBucketCap = 44; // ~2^44 bytes covers any folder

    public static int Log2Bucket(long n, int cap)
    {
        // The upper bound is 2^53 − 1, the largest integer a double holds exactly.
        if (n < 0 || n > (1L << 53) - 1) throw new ArgumentOutOfRangeException(nameof(n));
        if (n == 0) return 0;
        // The bit length gives the bucket: n = 1 gives 1, n = 5 (binary 101) gives 3, n = 8 gives
        // 4.
        return Math.Min(cap, 64 - BitOperations.LeadingZeroCount((ulong)n));
    }

    /// <summary>
    /// Integer cross-multiplication avoids division: 4 of 100 is low since 80 &lt; 100, 10 of 100
    /// is some, 25 of 100 is high.
    /// </summary>
    public static string UndoneRatioBucket(long undone, long items) =>
        undone <= 0 || items <= 0 ? "none"
      : undone * 20 < items ? "low" // <5%
      : undone * 4 < items ? "some" // 5–25%
      : "high"; // ≥25%
}

using System.Collections.Immutable;
using System.Text;

namespace TalbeLio.Core.Paths;

/// <summary>
/// An absolute path, normalized for comparison. The canonical string is rebuilt
/// from parsed components, so <c>X/../X</c> has the same <see cref="Value"/> as
/// <c>X</c>. Equality is case-folded on Windows and case-sensitive on Linux.
/// </summary>
public sealed class NormalizedPath : IEquatable<NormalizedPath>
{
    internal NormalizedPath(PathPlatform platform, string volume, ImmutableArray<string> segments, bool isUnc)
    {
        Platform = platform;
        Volume = volume;
        Segments = segments;
        IsUnc = isUnc;
        Value = Build();
    }

    public PathPlatform Platform { get; }

    /// <summary>
    /// Windows volume prefix (e.g. <c>C:</c>); empty on Linux.
    /// </summary>
    public string Volume { get; }

    public ImmutableArray<string> Segments { get; }

    /// <summary>True for a <c>\\server\share</c> or <c>\\?\UNC\server\share</c> path.</summary>
    public bool IsUnc { get; }

    /// <summary>The canonical absolute path, e.g. <c>C:\Users\a</c> or <c>/home/a</c>.</summary>
    public string Value { get; }

    public char Separator => Platform == PathPlatform.Windows ? '\\' : '/';

    /// <summary>
    /// On Windows segments and volumes compare after case folding; on Linux by exact ordinal bytes.
    /// </summary>
    private bool SegEq(string a, string b) => Platform == PathPlatform.Windows
        ? string.Equals(PathNormalizer.FoldCase(a), PathNormalizer.FoldCase(b), StringComparison.Ordinal)
        : string.Equals(a, b, StringComparison.Ordinal);

    /// <summary>True when this path equals <paramref name="other"/> or is an ancestor of it.</summary>
    public bool IsSameOrAncestorOf(NormalizedPath other)
    {
        if (other.Platform != Platform) return false;
        if (!SegEq(Volume, other.Volume)) return false;
        // A longer path cannot be an ancestor; equal length here means equality.
        if (Segments.Length > other.Segments.Length) return false;
        for (int i = 0; i < Segments.Length; i++)
            if (!SegEq(Segments[i], other.Segments[i])) return false;
        return true;
    }

    /// <summary>True when this path is a strict ancestor (a proper prefix, not equal).</summary>
    public bool IsStrictAncestorOf(NormalizedPath other) =>
        Segments.Length < other.Segments.Length && IsSameOrAncestorOf(other);

    /// <summary>The remaining segments of this path below <paramref name="ancestor"/>.</summary>
    public ImmutableArray<string> RelativeTo(NormalizedPath ancestor) =>
        Segments.RemoveRange(0, ancestor.Segments.Length);

    /// <summary>
    /// Equality is ancestry at equal length, so it uses the same case rules as the ancestry checks.
    /// </summary>
    public bool Equals(NormalizedPath? other) =>
        other is not null && IsSameOrAncestorOf(other) && other.Segments.Length == Segments.Length;

    public override bool Equals(object? obj) => Equals(obj as NormalizedPath);

    public override int GetHashCode() =>
        // Platform excluded: cross-platform values are already unequal and the hash only needs to be consistent with Equals.
        StringComparer.Ordinal.GetHashCode(Platform == PathPlatform.Windows ? PathNormalizer.FoldCase(Value) : Value);

    public override string ToString() => Value;

    private string Build()
    {
        var sb = new StringBuilder();
        if (Platform == PathPlatform.Windows)
        {
            sb.Append(Volume);
            // A bare volume becomes a root such as C:\, never a relative drive path.
            if (Segments.IsEmpty) return sb.Append('\\').ToString();
            foreach (var s in Segments) sb.Append('\\').Append(s);
            return sb.ToString();
        }
        if (Segments.IsEmpty) return "/";
        foreach (var s in Segments) sb.Append('/').Append(s);
        return sb.ToString();
    }
}

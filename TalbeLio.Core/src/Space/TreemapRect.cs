namespace TalbeLio.Core.Space;

/// <summary>An axis-aligned rectangle in layout coordinates. The math stays pixel-free so it tests without a UI.</summary>
public readonly record struct TreemapRect(double X, double Y, double Width, double Height)
{
    public double Area => Width * Height;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;

    /// <summary>Long side over short side, the squarified layout's quality measure (lower is better, 1 is a square).</summary>
    public double AspectRatio => Width <= 0 || Height <= 0
        ? double.PositiveInfinity
        : Math.Max(Width / Height, Height / Width);

    /// <summary>
    /// Edges are half-open, so a point on a shared edge between two tiles belongs to only one of
    /// them.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && x < Right && y >= Y && y < Bottom;
}

namespace TalbeLio.Core.Space;

/// <summary>
/// Squarified tree-maps (Bruls, Huijing and van Wijk, 2000): lay a weighted list into a rectangle so
/// every tile is as close to square as the weights allow, instead of the long slivers a pure
/// slice-and-dice or stripe layout produces.
/// Pure layout, no UI types, so the geometry is testable without a UI.
/// </summary>
public static class SquarifiedTreemap
{
    /// <summary>
    /// Lays <paramref name="weights"/> into <paramref name="bounds"/> and returns one rectangle per
    /// weight, index-aligned with the input. Non-positive and non-finite weights get zero-size
    /// rectangles. The final strip is stretched to absorb the accumulated rounding so the whole
    /// region is always covered edge to edge.
    /// </summary>
    public static TreemapRect[] Layout(IReadOnlyList<double> weights, TreemapRect bounds)
    {
        var result = new TreemapRect[weights.Count];
        double total = 0;
        for (int i = 0; i < weights.Count; i++)
        {
            if (weights[i] > 0 && double.IsFinite(weights[i]))
                total += weights[i];
        }

        // With no usable weight or an empty area, every weight gets a zero-size rectangle at the
        // origin of the bounds. The method never throws.
        if (total <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
        {
            for (int i = 0; i < result.Length; i++)
                result[i] = new TreemapRect(bounds.X, bounds.Y, 0, 0);
            return result;
        }

        // Squarify consumes the maximum first, so tiles are placed biggest to smallest; ties keep
        // the caller's order.
        var order = Enumerable.Range(0, weights.Count)
            .Where(i => weights[i] > 0 && double.IsFinite(weights[i]))
            .OrderByDescending(i => weights[i])
            .ThenBy(i => i)
            .ToList();

        // Area is the only visual quantity, so work in area units throughout and convert areas back
        // into a strip length only at the very end: length = totalArea / currentShortSide.
        double scale = bounds.Area / total;
        // Weights that were skipped keep this zero-size rectangle, placed at the origin of the
        // bounds.
        for (int i = 0; i < result.Length; i++)
            result[i] = new TreemapRect(bounds.X, bounds.Y, 0, 0);

        TreemapRect free = bounds;
        int start = 0;
        while (start < order.Count)
        {
            // Tiles are laid along the short side, and each strip eats into the long side.
            double side = Math.Min(free.Width, free.Height);
            if (side <= 0)
                break;

            // Grow the current strip while doing so keeps lowering the worst aspect ratio among its
            // tiles, the heart of the squarified algorithm: a new tile only joins the strip if the
            // strip does not get less square with it.
            int end = start + 1;
            double rowArea = weights[order[start]] * scale;
            double bestWorst = Worst(order, weights, scale, start, end, rowArea, side);
            while (end < order.Count)
            {
                double candidateArea = rowArea + weights[order[end]] * scale;
                double candidateWorst = Worst(order, weights, scale, start, end + 1, candidateArea, side);
                // The strip stops growing as soon as the worst aspect ratio rises. Equal values
                // still let a tile join the strip.
                if (candidateWorst > bestWorst)
                    break;

                bestWorst = candidateWorst;
                rowArea = candidateArea;
                end++;
            }

            // The final strip always gets whatever is left, however skewed that ratio ends up: the
            // region has to be covered and there is no further shape decision to make.
            if (end == order.Count)
                rowArea = free.Area;

            bool horizontalStrip = free.Width >= free.Height;
            // Example: a row area of 200 on a short side of 10 makes a strip 20 thick.
            double stripLength = rowArea / side; // the strip's thickness, perpendicular to the short side
            double cursor = 0;

            double rowTotal = 0;
            for (int k = start; k < end; k++)
                rowTotal += weights[order[k]];

            for (int k = start; k < end; k++)
            {
                double cross = side * (weights[order[k]] / rowTotal);
                // The last tile takes whatever is left of the side, so the tiles fill it exactly
                // despite floating-point rounding.
                if (k == end - 1)
                    cross = side - cursor; // absorb rounding at the strip's end

                result[order[k]] = horizontalStrip
                    ? new TreemapRect(free.X, free.Y + cursor, stripLength, cross)
                    : new TreemapRect(free.X + cursor, free.Y, cross, stripLength);
                cursor += cross;
            }

            // The next free region is what remains after the strip. The clamp keeps its width or
            // height from going negative through rounding.
            free = horizontalStrip
                ? new TreemapRect(free.X + stripLength, free.Y, Math.Max(0, free.Width - stripLength), free.Height)
                : new TreemapRect(free.X, free.Y + stripLength, free.Width, Math.Max(0, free.Height - stripLength));

            start = end;
        }

        return result;
    }

    /// <summary>
    /// Worst aspect ratio a row would produce if laid along a strip of length <paramref name="side"/>,
    /// the figure of merit the squarified algorithm keeps as low as it can as the row grows.
    /// </summary>
    private static double Worst(List<int> order, IReadOnlyList<double> weights, double scale, int start, int end, double rowArea, double side)
    {
        double max = 0;
        double min = double.MaxValue;
        for (int k = start; k < end; k++)
        {
            double area = weights[order[k]] * scale;
            max = Math.Max(max, area);
            min = Math.Min(min, area);
        }

        // These are squared ratios. Comparing them ranks rows the same way as the plain aspect
        // ratios would.
        double sideSq = side * side;
        double rowSq = rowArea * rowArea;
        // min is never zero here, because only positive weights reach this point.
        return Math.Max(sideSq * max / rowSq, rowSq / (sideSq * min));
    }

    /// <summary>
    /// Index of the nearest rectangle to <paramref name="from"/> in direction (<paramref name="dx"/>, <paramref name="dy"/>)
    /// within the same region, used for arrow-key navigation: an overlap on the perpendicular axis
    /// always wins over centre closeness so stepping right never jumps across the strip you are in.
    /// Rectangle 0 stands in for an out-of-range <paramref name="from"/>: the renderer's selection
    /// is optional, and a stale or absent one must still navigate to something.
    /// </summary>
    public static int Neighbor(IReadOnlyList<TreemapRect> rects, int from, int dx, int dy)
    {
        if (from < 0 || from >= rects.Count)
            return rects.Count > 0 ? 0 : -1;

        TreemapRect here = rects[from];
        int best = -1;
        double bestScore = double.MaxValue;

        for (int i = 0; i < rects.Count; i++)
        {
            if (i == from || rects[i].Area <= 0)
                continue;
            TreemapRect there = rects[i];

            // The gap is measured in the direction of travel. A negative gap means the tiles
            // overlap on that axis.
            double gap = dx > 0 ? there.X - here.Right
                       : dx < 0 ? here.X - there.Right
                       : dy > 0 ? there.Y - here.Bottom
                       : here.Y - there.Bottom;
            // The half-unit tolerance lets touching or slightly overlapping tiles count as being
            // ahead.
            if (gap < -0.5)
                continue;

            bool overlaps = dx != 0
                ? there.Y < here.Bottom && there.Bottom > here.Y
                : there.X < here.Right && there.Right > here.X;
            double across = dx != 0
                ? Math.Abs(there.CenterY - here.CenterY)
                : Math.Abs(there.CenterX - here.CenterX);

            // Distance along the direction weighs four times the offset across it. The 100,000
            // penalty ranks any tile that overlaps on the other axis ahead of one that does not.
            double score = Math.Max(0, gap) * 4 + across + (overlaps ? 0 : 100_000);
            if (score < bestScore)
            {
                bestScore = score;
                best = i;
            }
        }

        // Returns -1 when nothing lies in that direction.
        return best;
    }
}

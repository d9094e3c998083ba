using System.Text.Json.Serialization;

namespace Elsarex.Motor;

/// <summary>
/// Axis-aligned rectangle.
/// </summary>
public readonly record struct Box(double X, double Y, double W, double H)
{
    public double X { get; init; } = X;

    public double Y { get; init; } = Y;

    public double W { get; init; } = W;

    public double H { get; init; } = H;

    public override string ToString() => $"({X}, {Y}, {W}, {H})";

    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + W;
    public double MaxY => Y + H;
    public double MidX => X + W / 2;
    public double MidY => Y + H / 2;
    public double Width => W;
    public double Height => H;
    public Vec Point => new(X, Y);
    public Vec Center => new(MidX, MidY);
    /// <summary>
    /// Corners run min-min, max-min, max-max, min-max. Sides pairs consecutive corners and closes
    /// back to the first, so this order defines the sides.
    /// </summary>
    public Vec[] Corners => [
        new(MinX, MinY), new(MaxX, MinY),
        new(MaxX, MaxY), new(MinX, MaxY),
    ];
    /// <summary>
    /// Each access builds new arrays.
    /// </summary>
    public (Vec, Vec)[] Sides { get {
        var c = Corners;
        return [(c[0], c[1]), (c[1], c[2]), (c[2], c[3]), (c[3], c[0])];
    } }

    /// <summary>
    /// An empty list gives a zero-size box at the origin, and a single point gives a zero-size box
    /// at that point. For example, (1, 5) and (4, 2) give (1, 2, 3, 3).
    /// </summary>
    public static Box FromPoints(IReadOnlyList<Vec> points)
    {
        if (points.Count == 0)
            return new(0, 0, 0, 0);
        // The bounds start at the infinities, so any finite first point replaces them.
        double minL = double.PositiveInfinity, minT = double.PositiveInfinity;
        double maxR = double.NegativeInfinity, maxB = double.NegativeInfinity;
        foreach (var p in points) {
            minL = MathUtils.Min(minL, p.X);
            minT = MathUtils.Min(minT, p.Y);
            maxR = MathUtils.Max(maxR, p.X);
            maxB = MathUtils.Max(maxB, p.Y);
        }
        return new(minL, minT, maxR - minL, maxB - minT);
    }

    /// <summary>
    /// An empty list gives a zero-size box at the origin. The bounds start from the first box, so
    /// the loop begins at index 1.
    /// </summary>
    public static Box Common(IReadOnlyList<Box> boxes)
    {
        if (boxes.Count == 0)
            return new(0, 0, 0, 0);
        double minL = boxes[0].MinX, minT = boxes[0].MinY;
        double maxR = boxes[0].MaxX, maxB = boxes[0].MaxY;
        for (int i = 1; i < boxes.Count; i++) {
            minL = MathUtils.Min(minL, boxes[i].MinX);
            minT = MathUtils.Min(minT, boxes[i].MinY);
            maxR = MathUtils.Max(maxR, boxes[i].MaxX);
            maxB = MathUtils.Max(maxB, boxes[i].MaxY);
        }
        return new(minL, minT, maxR - minL, maxB - minT);
    }

    /// <summary>
    /// Checks whether a given point is inside of this box.
    /// </summary>
    /// <param name="p">Coordinates of the point as X and Y directions.</param>
    /// <param name="margin">Margin Distance by which to extend the edges of the box, allowing the point to be inside.</param>
    public bool ContainsPoint(Vec p, double margin = 0)
        => !(p.X < MinX - margin) && !(p.Y < MinY - margin)
        && !(p.X > MaxX + margin) && !(p.Y > MaxY + margin);

    /// <summary>
    /// Checks whether this box contains another box.
    /// </summary>
    /// <param name="other">Other box instance.</param>
    public bool Contains(Box other)
        => other.MinX >= MinX && other.MinY >= MinY
        && other.MaxX <= MaxX && other.MaxY <= MaxY;

    /// <summary>
    /// Boxes that only touch along an edge or at a corner count as colliding, because only strict
    /// gaps fail the test. A comparison with NaN also counts as overlapping on that axis.
    /// </summary>
    public bool Collides(Box other)
        => !(other.MaxX < MinX) && !(other.MinX > MaxX)
        && !(other.MaxY < MinY) && !(other.MinY > MaxY);

    /// <summary>
    /// Returns a bigger box by moving the edges by <paramref name="n"/> in each direction.
    /// <br/>
    /// (This function is immutable.)
    /// </summary>
    /// <param name="n">Distance by which to extend the edges of the box.</param>
    public Box ExpandBy(double n) => new(X - n, Y - n, W + n * 2, H + n * 2);
}

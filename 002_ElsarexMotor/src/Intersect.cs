namespace Elsarex.Motor;

/// <summary>
/// Crossings between segments and circles.
/// </summary>
public static class Intersect
{
    private static readonly Vec NaNPoint = new(double.NaN, double.NaN);

    /// <summary>
    /// The two crossings of two circles: the first at the smaller angle around the second circle's
    /// centre, the second at the larger. Circles that do not meet, or that share a centre, give two
    /// NaN points.
    /// </summary>
    public static Vec[] CircleCircle(Vec c1, double r1, Vec c2, double r2)
    {
        double dx = c2.X - c1.X, dy = c2.Y - c1.Y;
        double d = Math.Sqrt(dx * dx + dy * dy);
        if (d == 0 || d > r1 + r2 || d < Math.Abs(r1 - r2))
        {
            return [NaNPoint, NaNPoint];
        }
        // a runs from c1 along the centre line to the chord through both crossings, h is half
        // that chord.
        double a = (r1 * r1 - r2 * r2 + d * d) / (2 * d);
        double h = Math.Sqrt(Math.Max(0, r1 * r1 - a * a));
        double mx = c1.X + dx * a / d, my = c1.Y + dy * a / d;
        double ox = -dy * h / d, oy = dx * h / d;
        return [new Vec(mx + ox, my + oy), new Vec(mx - ox, my - oy)];
    }

    /// <summary>The crossing of segments a1-a2 and b1-b2, or null when they do not meet.</summary>
    public static Vec? SegmentSegment(Vec a1, Vec a2, Vec b1, Vec b2)
    {
        double rx = a2.X - a1.X, ry = a2.Y - a1.Y;
        double sx = b2.X - b1.X, sy = b2.Y - b1.Y;
        double denominator = rx * sy - ry * sx;
        // Parallel and collinear segments have no single crossing.
        if (denominator == 0)
        {
            return null;
        }
        double qx = b1.X - a1.X, qy = b1.Y - a1.Y;
        double t = (qx * sy - qy * sx) / denominator;
        double u = (qx * ry - qy * rx) / denominator;
        return t >= 0 && t <= 1 && u >= 0 && u <= 1 ? new Vec(a1.X + rx * t, a1.Y + ry * t) : null;
    }

    /// <summary>The points where segment a-b crosses the circle: none, one or two.</summary>
    public static List<Vec> SegmentCircle(Vec a, Vec b, Vec center, double radius)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double fx = a.X - center.X, fy = a.Y - center.Y;
        double qa = dx * dx + dy * dy;
        double qb = 2 * (fx * dx + fy * dy);
        double qc = fx * fx + fy * fy - radius * radius;
        double discriminant = qb * qb - 4 * qa * qc;
        List<Vec> result = [];
        if (qa == 0 || discriminant < 0)
        {
            return result;
        }
        double root = Math.Sqrt(discriminant);
        foreach (double t in root == 0 ? [-qb / (2 * qa)] : new[] { (-qb - root) / (2 * qa), (-qb + root) / (2 * qa) })
        {
            if (t >= 0 && t <= 1)
            {
                result.Add(new Vec(a.X + dx * t, a.Y + dy * t));
            }
        }
        return result;
    }
}

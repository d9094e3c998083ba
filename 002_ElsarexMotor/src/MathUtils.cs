/*
 * Numeric and angle helpers for the geometry code: clamping and range mapping, angle normalization
 * and distances in radians, arc measures and positions on arcs, a winding-number point-in-polygon
 * test, circle centers from three points, and a seeded pseudo-random generator. The angle helpers
 * rely on C#'s %, which keeps the sign of the dividend, so intermediate results can be negative
 * until CanonicalizeRotation folds them into [0, 2π).
 */
namespace Elsarex.Motor;

/// <summary>
/// Ports from tldraw utils/number.ts and math/utils.ts
/// </summary>
public static class MathUtils
{
    public const double Pi = Math.PI;
    public const double HalfPi = Math.PI / 2;
    public const double Pi2 = Math.PI * 2;

    public static double Min(double x, double y) => y < x ? y : x;

    public static double Max(double x, double y) => y >= x ? y : x;

    /// <summary>
    /// Applies the upper bound first and the lower bound last, so when min &gt; max the result is
    /// min: Clamp(5, 10, 0) gives 10.
    /// </summary>
    public static double Clamp(double n, double min, double max) => Max(min, Min(n, max));

    public static double Clamp(double n, double min) => Max(min, n);

    public static double Modulate(
        double value,
        (double, double) rangeA,
        (double, double) rangeB,
        bool shouldClamp = false)
    {
        var (fromLow, fromHigh) = rangeA;
        var (toLow, toHigh) = rangeB;
        // Linear map: the value 5 taken from (0, 10) into (100, 200) gives 100 + 0.5·100 = 150.
        // Values outside rangeA extrapolate unless shouldClamp is set.
        var result = toLow + ((value - fromLow) / (fromHigh - fromLow)) * (toHigh - toLow);
        if (shouldClamp)
        {
            // Orders the ends of rangeB before clamping, so reversed target ranges such as (200,
            // 100) clamp correctly too.
            return toLow < toHigh
                ? Max(Min(result, toHigh), toLow)
                : Max(Min(result, toLow), toHigh);
        }
        return result;
    }

    public static bool Approximately(double a, double b, double precision = 1e-6) =>
        Math.Abs(a - b) <= precision;

    public static bool IsSafeFloat(double n) =>
        double.IsFinite(n) && Math.Abs(n) < 9007199254740991d;

    public static double PerimeterOfEllipse(double rx, double ry)
    {
        // h measures how unequal the radii are. For a circle with rx = ry = r, h = 0 and the
        // result is π·2r·1 = 2πr.
        var h = Math.Pow(rx - ry, 2) / Math.Pow(rx + ry, 2);
        return Pi * (rx + ry) * (1 + (3 * h) / (10 + Math.Sqrt(4 - 3 * h)));
    }

    public static double CanonicalizeRotation(double a)
    {
        // The remainder keeps the sign of a, so -π/2 stays -π/2 here and becomes 3π/2 on the next
        // line. Results lie in [0, 2π).
        a = a % Pi2;
        if (a < 0) a += Pi2;
        // -0 == 0 is true, so this replaces negative zero with positive zero.
        if (a == 0) a = 0; // Negative zero can be an issue
        return a;
    }

    public static double ClockwiseAngleDist(double a0, double a1)
    {
        a0 = CanonicalizeRotation(a0);
        a1 = CanonicalizeRotation(a1);
        // Unwraps past a full turn: going from 3π/2 to π/2 gives 5π/2 - 3π/2 = π.
        if (a0 > a1) a1 += Pi2;
        return a1 - a0;
    }

    public static double CounterClockwiseAngleDist(double a0, double a1) =>
        Pi2 - ClockwiseAngleDist(a0, a1);

    /// <summary>
    /// The minimal angle between two angles.
    /// Direction is preserved: If it's counter clockwise, sign will be negative.
    /// </summary>
    public static double ShortAngleDist(double a0, double a1)
    {
        // Example: a0 = 0 and a1 = 3π/2 give da = 3π/2, then (3π % 2π) - 3π/2 = π - 3π/2 = -π/2,
        // the shorter turn in the other direction.
        var da = (a1 - a0) % Pi2;
        return ((2 * da) % Pi2) - da;
    }

    public static double SnapAngle(double r, int segments)
    {
        var step = Pi2 / segments;
        // Adding half a step before flooring rounds to the nearest multiple of step. With 4
        // segments, 0.9 rad becomes floor(1.07)·π/2 = π/2.
        var result = (Math.Floor((CanonicalizeRotation(r) + (step / 2)) / step) * step)
            % Pi2;
        // Together these two lines keep results below π unchanged and move results above π down by
        // 2π, so 3π/2 becomes -π/2.
        if (result < Math.PI) result += Pi2;
        if (result > Math.PI) result -= Pi2;
        return result;
    }

    public static Vec GetPointOnCircle(Vec center, double r, double a) =>
        Vec.Add(center, Vec.FromAngle(a, r));

    /// <remarks>
    /// See <c>https://github.com/substack/point-in-polygon</c>
    /// </remarks>
    public static bool PointInPolygon(Vec point, IReadOnlyList<Vec> points)
    {
        var wn = 0; // the winding number counter
        var n = points.Count;
        if (n == 0) return false;

        // loop through all edges of the polygon
        for (var i = 0; i < n; i++)
        {
            var a = points[i];
            // A point equal to a vertex counts as inside. A point lying on an edge between
            // vertices gets no special check.
            if (a.X == point.X && a.Y == point.Y) return true; // point on vertex
            var b = points[(i + 1) % n];

            // This is the sign of the cross product of edge a→b with a→point; a positive value
            // means the point lies left of the edge.
            var rule =
                (b.X - a.X) * (point.Y - a.Y) -
                (point.X - a.X) * (b.Y - a.Y);

            if (a.Y <= point.Y)
            {
                // an upward crossing
                if (b.Y > point.Y && rule > 0)
                {
                    wn++; // have a valid up intersect
                }
            }
            else if (b.Y <= point.Y && rule < 0)
            {
                // a downward crossing
                wn--; // have a valid down intersect
            }
        }

        // Any nonzero winding counts as inside, so regions where a self-overlapping polygon
        // overlaps itself are inside too.
        return wn != 0;
    }

    public static Vec? CenterOfCircleFromThreePoints(Vec a, Vec b, Vec c)
    {
        // D is zero for collinear points, which makes x and y infinite or NaN, and the method then
        // returns null.
        var D = -2 * (
            a.X * (b.Y - c.Y) -
            a.Y * (b.X - c.X) +
            b.X * c.Y -
            c.X * b.Y
        );

        var qA = a.X * a.X + a.Y * a.Y;
        var qB = b.X * b.X + b.Y * b.Y;
        var qC = c.X * c.X + c.Y * c.Y;

        var x = (qA * (c.Y - b.Y) + qB * (a.Y - c.Y) + qC * (b.Y - a.Y)) / D;
        var y = (qA * (b.X - c.X) + qB * (c.X - a.X) + qC * (a.X - b.X)) / D;
        return double.IsFinite(x) && double.IsFinite(y) ? new Vec(x, y, 1) : null;
    }

    public static double GetArcMeasure(
        double startAngle,
        double endAngle,
        int sweepFlag,
        int largeArcFlag)
    {
        // Example: start 0 and end π/2 give a short distance of π/2. With largeArcFlag set, the
        // measure is 2π - π/2 = 3π/2 when sweepFlag is 1 and -3π/2 when it is 0.
        var ccwAngDist = (endAngle - startAngle) % Pi2;
        var shortAngleDist = ((2 * ccwAngDist) % Pi2) - ccwAngDist;
        if (largeArcFlag == 0)
            return shortAngleDist;
        return (Pi2 - Math.Abs(shortAngleDist)) * (sweepFlag != 0 ? 1 : -1);
    }

    public static double GetPointInArcT(double mAB, double a, double b, double p)
    {
        // For arcs longer than half a turn, p is measured from whichever end it is nearer by short
        // angle, so T follows the long way round.
        if (Math.Abs(mAB) > Math.PI)
        {
            var abShortAngleDist = ShortAngleDist(a, p);
            var bcShortAngleDist = ShortAngleDist(p, b);
            if (Math.Abs(abShortAngleDist) < Math.Abs(bcShortAngleDist))
            {
                return abShortAngleDist / mAB;
            }
            return (mAB - bcShortAngleDist) / mAB;
        }
        else
        {
            var apShortAngleDist = ShortAngleDist(a, p);
            var result = apShortAngleDist / mAB;
            // When p lies on the side of a opposite to the arc's direction, T snaps to the nearer
            // end: 1 if the raw ratio exceeds one half in size, otherwise 0.
            if ((apShortAngleDist < 0) != (mAB < 0))
            {
                return Math.Abs(result) > 0.5 ? 1 : 0;
            }
            return result;
        }
    }

    /// <summary>
    /// Never fewer than 8 vertices; a length of 300 with spacing 20 gives 15.
    /// </summary>
    public static int GetVerticesCountForArcLength(double length, double spacing = 20) =>
        Math.Max(8, (int)Math.Ceiling(length / spacing));

    /// <summary>
    /// Create a random number generator from a string seed. This gives you the same
    /// results every time you give it the same string.
    /// </summary>
    public static Func<double> MakeRng(string seed)
    {
        var x = 0;
        var y = 0;
        var z = 0;
        var w = 0;

        double op()
        {
            var t = x ^ (x << 11);
            x = y;
            y = z;
            z = w;
            // >>> shifts in zeros from the left even though w and t are signed ints.
            var w1 = w >>> 19;
            var t1 = t >>> 8;
            w = w ^ w1 ^ t ^ t1;
            // w is a signed 32-bit int, so the results range from -1 up to just below 1.
            return w / 4294967296d * 2;
        }

        // Each character is XORed into x and the state is stepped once. Then 64 more steps with 0
        // mix the state further, so an empty seed still runs those 64 steps.
        for (var i = 0; i < seed.Length + 64; i++)
        {
            var c = (i < seed.Length) ? seed[i] : 0;
            x = x ^ c;
            op();
        }
        return op;
    }
}

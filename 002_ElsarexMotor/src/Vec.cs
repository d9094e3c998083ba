/*
 * Holds a 2D point or vector with an extra Z component, plus the geometry helpers built on it.
 * Every helper returns a new value instead of changing one. Lengths, distances, angles and
 * ApproxEquals read only X and Y. Record equality still compares Z, so two points at the same
 * place with different Z are not equal.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Elsarex.Motor;

/// <summary>
/// A point or vector in document space. Component-wise arithmetic carries the
/// first operand's <see cref="Z"/>; values built from scratch get z=1.
/// </summary>
public readonly record struct Vec
{
    [JsonConstructor]
    public Vec(double x, double y, double z = 1)
    {
        X = x;
        Y = y;
        Z = z;
    }

    [JsonPropertyName("x")] public double X { get; init; }
    [JsonPropertyName("y")] public double Y { get; init; }
    [JsonPropertyName("z")] public double Z { get; init; }

    public static readonly Vec Zero = new(0, 0);

    public override string ToString() => $"({X}, {Y}, {Z})";

    [JsonIgnore] public double Len2 => X * X + Y * Y;
    [JsonIgnore] public double Len => Math.Sqrt(X * X + Y * Y);

    [JsonIgnore]
    public Vec Uni
    {
        get
        {
            var len = Len;
            // A zero-length vector has no direction, so it comes back as it is instead of dividing
            // by zero into NaN.
            return len == 0 ? new Vec(X, Y, Z) : new Vec(X / len, Y / len, Z);
        }
    }

    /// <summary>
    /// Swaps and negates the components to turn the vector a quarter turn while keeping its length:
    /// (1, 0) becomes (0, -1).
    /// </summary>
    [JsonIgnore] public Vec Per => new(Y, -X, Z);
    [JsonIgnore] public bool IsNaN => double.IsNaN(X) || double.IsNaN(Y);
    [JsonIgnore] public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y);

    public double Angle(Vec b) => Math.Atan2(b.Y - Y, b.X - X);

    public static Vec Add(Vec a, Vec b) => new(a.X + b.X, a.Y + b.Y, a.Z);
    public static Vec AddXY(Vec a, double x, double y) => new(a.X + x, a.Y + y, a.Z);
    public static Vec Sub(Vec a, Vec b) => new(a.X - b.X, a.Y - b.Y, a.Z);
    public static Vec SubXY(Vec a, double x, double y) => new(a.X - x, a.Y - y, a.Z);
    public static Vec Mul(Vec a, double s) => new(a.X * s, a.Y * s, a.Z);
    public static Vec MulV(Vec a, Vec b) => new(a.X * b.X, a.Y * b.Y, a.Z);
    public static Vec Div(Vec a, double s) => new(a.X / s, a.Y / s, a.Z);
    public static Vec Neg(Vec a) => new(-a.X, -a.Y, a.Z);

    /// <summary>
    /// Unlike the arithmetic above, the midpoint and interpolation build fresh values, so their Z
    /// resets to 1.
    /// </summary>
    public static Vec Med(Vec a, Vec b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);
    public static Vec Lrp(Vec a, Vec b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    public static double Dist2(Vec a, Vec b) { var dx = a.X - b.X; var dy = a.Y - b.Y; return dx * dx + dy * dy; }
    public static double Dist(Vec a, Vec b) => Math.Sqrt(Dist2(a, b));
    public static double ManhattanDist(Vec a, Vec b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
    /// <summary>
    /// Compares squared distances to avoid the square root, and is true only when the points are
    /// strictly closer than n.
    /// </summary>
    public static bool DistMin(Vec a, Vec b, double n) => Dist2(a, b) < n * n;

    /// <summary>
    /// Gives the unit direction from b toward a, so Nudge uses Tan(b, a) to move a toward b by the
    /// given distance.
    /// </summary>
    public static Vec Tan(Vec a, Vec b) => Sub(a, b).Uni;
    public static Vec Nudge(Vec a, Vec b, double distance) => Add(a, Mul(Tan(b, a), distance));
    public static double Angle(Vec a, Vec b) => Math.Atan2(b.Y - a.Y, b.X - a.X);

    public static Vec FromAngle(double radians, double length = 1) =>
        new(Math.Cos(radians) * length, Math.Sin(radians) * length);

    /// <summary>
    /// Gets the unsigned angle from the dot product over the product of the lengths, clamped
    /// against rounding past ±1, then takes its sign from the cross product.
    /// </summary>
    public static double AngleBetween(Vec a, Vec b)
    {
        var dot = (a.X * b.X) + (a.Y * b.Y);
        var det = Math.Sqrt(((a.X * a.X) + (a.Y * a.Y)) * ((b.X * b.X) + (b.Y * b.Y)));
        return ((a.X * b.Y) - (a.Y * b.X) < 0 ? -1 : 1) * Math.Acos(MathUtils.Clamp(dot / det, -1, 1));
    }

    public static Vec Rot(Vec a, double radians)
    {
        var sin = Math.Sin(radians);
        var cos = Math.Cos(radians);
        return new Vec((a.X * cos) - (a.Y * sin), (a.X * sin) + (a.Y * cos));
    }

    public static Vec RotWith(Vec a, Vec center, double radians)
    {
        // A zero angle returns the input untouched, keeping its Z, while any other angle yields a
        // Z of 1.
        if (radians == 0) return a;
        var sin = Math.Sin(radians);
        var cos = Math.Cos(radians);
        var x = a.X - center.X;
        var y = a.Y - center.Y;
        return new Vec((x * cos) - (y * sin) + center.X, (x * sin) + (y * cos) + center.Y);
    }

    /// <summary>
    /// Uses the sign of the cross product of ab and ac, so collinear points do not count as
    /// clockwise.
    /// </summary>
    public static bool Clockwise(Vec a, Vec b, Vec c) =>
        ((c.X - a.X) * (b.Y - a.Y)) - ((b.X - a.X) * (c.Y - a.Y)) < 0;

    public static Vec Average(IReadOnlyList<Vec> points)
    {
        // An empty list gives the origin instead of dividing by zero.
        if (points.Count == 0) return Zero;
        double sx = 0, sy = 0;
        foreach (var p in points) { sx += p.X; sy += p.Y; }
        return new Vec(sx / points.Count, sy / points.Count);
    }

    public static Vec NearestPointOnLineSegment(Vec a, Vec b, Vec p, bool shouldClamp = true)
    {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var len2 = (vx * vx) + (vy * vy);
        if (len2 == 0) return a;
        // t is p's projection along ab as a fraction of its length: a=(0,0), b=(10,0), p=(15,5)
        // gives t=1.5, which is clamped to 1 for (10,0), or gives (15,0) unclamped.
        var t = (((p.X - a.X) * vx) + ((p.Y - a.Y) * vy)) / len2;
        if (shouldClamp)
        {
            if (t < 0) t = 0;
            else if (t > 1) t = 1;
        }

        return new Vec(a.X + (t * vx), a.Y + (t * vy));
    }

    public static List<Vec> PointsBetween(Vec a, Vec b, int steps, Func<double, double>? easing = null)
    {
        // One step or fewer still yields both endpoints.
        if (steps <= 1) return [a, b];
        easing ??= static t => t;
        var result = new List<Vec>(steps);
        for (var i = 0; i < steps; i++)
        {
            // Samples include both ends: steps=3 gives t of 0, 0.5 and 1 before easing, and Z is
            // interpolated with the same eased t.
            var t = easing((double)i / (steps - 1));
            var point = Lrp(a, b, t);
            result.Add(point with { Z = a.Z + ((b.Z - a.Z) * t) });
        }

        return result;
    }

    public static bool ApproxEquals(Vec a, Vec b) =>
        Math.Abs(a.X - b.X) < 0.0001 && Math.Abs(a.Y - b.Y) < 0.0001;
}

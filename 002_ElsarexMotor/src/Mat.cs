using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Elsarex.Motor;

/// <summary>
/// A 2D transformation matrix stored as an affine transformation matrix
/// with the values ordered like [a, b, c, d, e, f] in column major order.
/// </summary>
/// <remarks>
/// The semantics of the values here are a bit weird. The transformation properties
/// are stored in reversed order (rotation first, translation last) and additionally
/// represent a rotation that rotates clockwise, which is highly counter-intuitive.
/// </remarks>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct Mat(double A, double B, double C, double D, double E, double F)
{
    public static readonly Mat Identity = new(1, 0, 0, 1, 0, 0);

    public override string ToString() => $"[{A}, {B}, {C}, {D}, {E}, {F}]";

    public static Mat Translate(double x, double y) => new(1, 0, 0, 1, x, y);

    public static Mat Rotate(double r)
    {
        var a = Math.Cos(r);
        var b = Math.Sin(r);
        // The point (1, 0) maps to (cos r, sin r), which turns clockwise when y points down.
        return new Mat(a, b, -b, a, 0, 0);
    }

    public static Mat Scale(double x, double y) => new(x, 0, 0, y, 0, 0);

    /// <summary>
    /// Create a transformation matrix that represents the transformation from
    /// a page shape model space to a page/board space.
    /// </summary>
    /// <param name="x">The x position of the page in the board</param>
    /// <param name="y">The y position of the page in the board</param>
    /// <param name="rotation">The rotation of the page in clockwise radians</param>
    public static Mat Compose(double x, double y, double rotation) =>
        Multiply(Translate(x, y), Rotate(rotation));

    /// <summary>
    /// Applies m2 first, then m1, so Compose rotates about the origin and then translates. Example:
    /// Compose(10, 0, π/2) maps (1, 0) to (10, 1).
    /// </summary>
    public static Mat Multiply(Mat m1, Mat m2) => new(
        m1.A * m2.A + m1.C * m2.B,
        m1.B * m2.A + m1.D * m2.B,
        m1.A * m2.C + m1.C * m2.D,
        m1.B * m2.C + m1.D * m2.D,
        m1.A * m2.E + m1.C * m2.F + m1.E,
        m1.B * m2.E + m1.D * m2.F + m1.F
    );

    public Mat Inverse
    {
        get
        {
            // A singular matrix (det 0) gives infinite or NaN entries.
            var det = A * D - B * C;
            return new Mat(
                D / det,
                B / -det,
                C / -det,
                A / det,
                (D * E - C * F) / -det,
                (B * E - A * F) / det);
        }
    }

    /// <summary>
    /// Z is carried through unchanged.
    /// </summary>
    public Vec ApplyToPoint(Vec p) =>
        new(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F, p.Z);

    public List<Vec> ApplyToPoints(IReadOnlyList<Vec> points)
    {
        var result = new List<Vec>(points.Count);
        foreach (var p in points) result.Add(ApplyToPoint(p));
        return result;
    }

    public Vec ApplyInverseToPoint(Vec p) => Inverse.ApplyToPoint(p);

    public readonly record struct DecomposedMat(
        double X,
        double Y,
        double ScaleX,
        double ScaleY,
        double Rotation);

    public DecomposedMat Decomposed
    {
        get
        {
            // Scale and rotation come from the first column when it is non-zero. The second scale
            // is det / scale, so a mirrored matrix gets a negative ScaleY. B == 0 counts as
            // negative, so A < 0 there gives −π.
            if (A != 0 || B != 0)
            {
                var scale = Math.Sqrt(A * A + B * B);
                var rotation =
                    Math.Acos(A / scale) * (B > 0 ? 1 : -1);
                return new DecomposedMat(E, F, scale, (A * D - B * C) / scale, rotation);
            }
            else if (C != 0 || D != 0)
            {
                var scale = Math.Sqrt(C * C + D * D);
                var rotation =
                    -MathUtils.HalfPi + Math.Acos(C / scale) * (D > 0 ? 1 : -1);
                return new DecomposedMat(E, F, (A * D - B * C) / scale, scale, rotation);
            }
            else
            {
                // With no linear part, only the translation is recovered.
                return new DecomposedMat(E, F, 0, 0, 0);
            }
        }
    }

    public double Rotation => Decomposed.Rotation;
}

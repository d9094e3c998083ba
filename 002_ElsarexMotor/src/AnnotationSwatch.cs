namespace Elsarex.Motor;

/// <summary>
/// A colour as red, green, blue and alpha channels from 0 to 1. Two swatches with the same channels
/// are equal.
/// </summary>
public readonly record struct AnnotationSwatch(double R, double G, double B, double A = 1);

/// <summary>The named colours of the annotation tools.</summary>
public static class Swatches
{
    public static readonly AnnotationSwatch Red = new(1, 0.23, 0.19);
}

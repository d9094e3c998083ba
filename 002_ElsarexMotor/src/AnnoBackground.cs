/*
 * Describes an optional backdrop drawn behind annotated content: a solid color or a gradient with
 * start and end points, plus padding, corner radius and shadow settings given as fractions. The
 * two factories fill Kind and Colors from a single swatch or a preset gradient and leave the other
 * values at their defaults.
 */
namespace Elsarex.Motor;

public sealed record AnnoBackground
{
    public BackgroundKind Kind { get; init; }
    public IReadOnlyList<AnnotationSwatch> Colors { get; init; } = [];
    public double StartX { get; init; }
    public double StartY { get; init; }
    public double EndX { get; init; } = 1.0;
    public double EndY { get; init; } = 1.0;
    public double Padding { get; init; } = 0.08;
    public double CornerRadius { get; init; } = 0.018;
    public double Shadow { get; init; } = 0.36;
    public ShadowStyle ShadowStyle { get; init; }
    /// <summary>
    /// Both checks are needed: a Solid or Gradient kind with an empty Colors list still counts as
    /// disabled.
    /// </summary>
    public bool IsEnabled => Kind != BackgroundKind.None && Colors.Count > 0;

    public static AnnoBackground FromColor(AnnotationSwatch color) =>
        new() { Kind = BackgroundKind.Solid, Colors = [color] };

    public static AnnoBackground FromGradient(BackgroundPresets.Gradient gradient) => new()
    {
        Kind = BackgroundKind.Gradient,
        Colors = gradient.Colors,
        StartX = gradient.StartX,
        StartY = gradient.StartY,
        EndX = gradient.EndX,
        EndY = gradient.EndY
    };

    /// <summary>
    /// Compares Colors element by element, so two instances holding separate lists with the same
    /// swatches in the same order are equal.
    /// </summary>
    public bool Equals(AnnoBackground? other) => other is not null &&
        Kind == other.Kind &&
        Colors.SequenceEqual(other.Colors) &&
        StartX == other.StartX &&
        StartY == other.StartY &&
        EndX == other.EndX &&
        EndY == other.EndY &&
        Padding == other.Padding &&
        CornerRadius == other.CornerRadius &&
        Shadow == other.Shadow &&
        ShadowStyle == other.ShadowStyle;

    public override int GetHashCode() => HashCode.Combine(
        Kind,
        Colors.Count,
        StartX,
        EndX,
        Padding,
        CornerRadius,
        Shadow,
        ShadowStyle);
}

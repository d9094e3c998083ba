namespace Elsarex.Motor;

/// <summary>Ready-made backgrounds for the card behind a capture.</summary>
public static class BackgroundPresets
{
    /// <summary>
    /// A linear gradient: its colours, and its start and end points as fractions of the canvas.
    /// </summary>
    public sealed record Gradient(
        IReadOnlyList<AnnotationSwatch> Colors,
        double StartX,
        double StartY,
        double EndX,
        double EndY);
}

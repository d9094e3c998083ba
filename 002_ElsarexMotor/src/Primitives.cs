// ─────────────────────────────────────────────────────────────────────
//  Elsarex.Motor/Primitives.cs
//  Small value types used throughout the Motor layer. No state, no I/O.
// ─────────────────────────────────────────────────────────────────────

namespace Elsarex.Motor;

/// <summary>One hover/draw sample: the screen point, the derived page point,
/// pressure and the modifier keys held at that instant.</summary>
public record struct PointerInfo(
    Vec ScreenPoint,
    Vec PagePoint)
{
    /// <summary>
    /// Samples that never set pressure default to 0.5, a mid value, so pressure-scaled strokes from
    /// mouse or touch input keep a usable width.
    /// </summary>
    public double Pressure { get; set; } = 0.5;
    public bool IsPen { get; set; }
    public bool Shift { get; set; }
    public bool Alt { get; set; }
    public bool Command { get; set; }
}

/// <summary>The annotate viewport's on-screen frame plus the backing bitmap
/// size, so a screen point can be mapped back to a page point.</summary>
public record struct AnnoViewport
{
    /// <summary>
    /// FrameX and FrameY are not used by Scale; only the widths set the factor.
    /// </summary>
    public double FrameX { get; set; }
    public double FrameY { get; set; }
    public double FrameWidth { get; set; }
    public double FrameHeight { get; set; }
    public double ImageWidth { get; set; }
    /// <summary>
    /// Scale falls back to 1 whenever either width is zero or negative. An 800 px frame over a 1600
    /// px image gives 0.5.
    /// </summary>
    public double ImageHeight { get; set; }

    /// <summary>Frame px per bitmap px.</summary>
    public readonly double Scale => ImageWidth > 0 && FrameWidth > 0
        ? FrameWidth / ImageWidth
        : 1;
}

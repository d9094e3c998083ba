namespace Elsarex.Motor;

/// <summary>
/// <see cref="StrokeOptions"/> factories the drawing tools plug in — the named configurations of
/// freehand options for mouse and pen strokes.
/// </summary>
public static class FreehandSettings
{
    /// <summary>
    /// Pen-style easing <c>t*0.65 + sin(t*π/2)*0.35</c> — mimics the response curve of a
    /// real pen tip.
    /// </summary>
    public static readonly Func<double, double> PenEasing = t => t * 0.65 + Math.Sin(t * Math.PI / 2) * 0.35;

    /// <summary>
    /// Mouse mode (no pressure sensor) or real-pressure-disabled fallback.
    /// <para>
    /// <c>size = strokeWidth</c>, <c>thinning = 0.5</c>, <c>smoothing = 0.62</c>,
    /// <c>streamline</c> = modulated between <c>0.64</c> (at <c>size ≤ 9</c>) and <c>0.74</c>
    /// (at <c>size ≥ 16</c>).
    /// Easing <see cref="Easings.EaseOutSine"/> ease-out curve. Pressure simulated from velocity
    /// (<c>simulatePressure = true</c>).
    /// </para>
    /// </summary>
    public static StrokeOptions SimulatePressure(double strokeWidth) => new()
    {
        Size = strokeWidth,
        Thinning = 0.5,
        Smoothing = 0.62,
        Streamline = MathUtils.Modulate(strokeWidth, (9, 16), (0.64, 0.74)),
        Easing = Easings.EaseOutSine,
        SimulatePressure = true,
    };

    /// <summary>
    /// Pen mode: <c>size = 1 + strokeWidth × 1.2</c> for thicker lines, with pressure
    /// simulation turned off so the real pen pressure drives the stroke. Easing uses
    /// an asymmetric sine curve (<c>PenEasing</c>) to match the pen tip response.
    /// </summary>
    public static StrokeOptions RealPressure(double strokeWidth) => new()
    {
        Size = 1 + strokeWidth * 1.2,
        Thinning = 0.62,
        Smoothing = 0.62,
        Streamline = 0.62,
        Easing = PenEasing,
        SimulatePressure = false,
    };

    /// <summary>
    /// Flat-width, mouse mode.
    /// </summary>
    /// <remarks>
    /// <c>size = strokeWidth</c>, <c>thinning = 0</c> (no tapering), <c>smoothing = 0.62</c>,
    /// streamline modulated by size as in <see cref="SimulatePressure"/>, <c>Easings.Linear</c>,
    /// <c>simulatePressure = false</c>.
    /// </remarks>
    public static StrokeOptions Solid(double strokeWidth) => new()
    {
        Size = strokeWidth,
        Thinning = 0,
        Smoothing = 0.62,
        Streamline = MathUtils.Modulate(strokeWidth, (9, 16), (0.64, 0.74)),
        Easing = Easings.Linear,
        SimulatePressure = false,
    };

    /// <summary>
    /// Flat-width, pen mode. Streamline fixed at <c>0.62</c> regardless of size.
    /// </summary>
    public static StrokeOptions SolidRealPressure(double strokeWidth) => new()
    {
        Size = strokeWidth,
        Thinning = 0,
        Smoothing = 0.62,
        Streamline = 0.62,
        Easing = Easings.Linear,
        SimulatePressure = false,
    };

    /// <summary>
    /// Shape-style factory: picks the solid or pressure configuration for pen or mouse input
    /// and marks the stroke complete when it is finished or completion is forced.
    /// </summary>
    public static StrokeOptions ForDrawShape(
        bool isPen,
        bool isComplete,
        double strokeWidth,
        bool forceComplete,
        bool forceSolid)
    {
        // Either flag marks the stroke as complete. For a single point, Last makes Outline draw a
        // full dot even when a taper is set.
        var last = isComplete || forceComplete;
        // forceSolid takes precedence over the pressure presets, and isPen then chooses between
        // the two variants. For a pen at strokeWidth 10, the pressure preset gives Size 13 (1 + 10
        // × 1.2) and the solid preset gives Size 10.
        StrokeOptions opts = forceSolid
            ? (isPen ? SolidRealPressure(strokeWidth) : Solid(strokeWidth))
            : (isPen ? RealPressure(strokeWidth) : SimulatePressure(strokeWidth));
        // The with-copy replaces only Last, so Easing, Start and End keep the preset's references.
        return opts with { Last = last };
    }
}

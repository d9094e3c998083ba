namespace Elsarex.Motor;

/// <summary>
/// Options for the perfect-freehand stroke algorithm. Mirrors the options object accepted by
/// <c>getStroke</c> / <c>getStrokePoints</c>.
/// </summary>
/// <remarks>
/// The <see cref="Easing"/>, <see cref="Start"/>, and <see cref="End"/> properties share the
/// same default across copies (the <see cref="Easings.Linear"/> delegate, the default
/// <see cref="StrokeEnd"/> instance), so <c>with</c>-expression copies preserve them reference-equality.
/// </remarks>
public sealed record StrokeOptions
{
    /// <summary>
    /// The base size of the stroke, commonly described as the "thickness" at the start of the
    /// stroke. This property doesn't simply set the <c>StrokeWidth</c>; the input points'
    /// pressures also play a role — the thickness of any given point is its radius multiplied
    /// by its pressure, where a pressure of 0.5 (the default) has no effect. Default
    /// <c>16</c>.
    /// </summary>
    public double Size { get; init; } = 16;

    /// <summary>
    /// How much to taper the stroke, between <c>-1</c> (thicker at the end) and <c>1</c>
    /// (thinner at the end); zero produces constant thickness. Default <c>0.5</c>.
    /// </summary>
    public double Thinning { get; init; } = 0.5;

    /// <summary>
    /// How much to soften the stroke's edges. Default <c>0.5</c>.
    /// </summary>
    public double Smoothing { get; init; } = 0.5;

    /// <summary>
    /// How much to soften the stroke's position — lag the centreline behind the pointer —
    /// between <c>0</c> and <c>1</c> (fully lagged). Default <c>0.5</c>. The streamline
    /// effect is achieved by linearly interpolating between the last computed position and
    /// the previous one; the higher the value, the slower and more gradual the lagging.
    /// </summary>
    public double Streamline { get; init; } = 0.5;

    /// <summary>
    /// An <c>[0, 1] → [0, 1]</c> easing function applied to the stroke's pressures.
    /// Default <see cref="Easings.Linear"/>.
    /// </summary>
    public Func<double, double> Easing { get; init; } = Easings.Linear;

    /// <summary>
    /// When <see langword="true"/>, pressures are simulated from the points' velocity or
    /// acceleration in the absence of real ones; when <see langword="false"/>, the real
    /// (supplemented) pressures are read. Default <see langword="true"/>.
    /// </summary>
    public bool SimulatePressure { get; init; } = true;

    /// <summary>The behaviour of the stroke at its start. Default — see <see cref="StrokeEnd"/>.</summary>
    public StrokeEnd Start { get; init; } = new();

    /// <summary>The behaviour of the stroke at its end. Default — see <see cref="StrokeEnd"/>.</summary>
    public StrokeEnd End { get; init; } = new();

    /// <summary>
    /// Whether this stroke is complete. Default <see langword="true"/>.
    /// </summary>
    public bool Last { get; init; } = true;

    /// <summary>
    /// Resolves a taper request to a final taper length: <see langword="null"/> and <c>0</c> both
    /// produce no taper. An infinite taper resolves to <c>max(size, totalLength)</c>.
    /// </summary>
    /// <param name="taper">The taper request, or <see langword="null"/> to disable.</param>
    /// <param name="size">The stroke size.</param>
    /// <param name="totalLength">The stroke length.</param>
    public static double ResolveTaper(double? taper, double size, double totalLength)
    {
        // JS parity: `taperArg || 0`. `null` and `0` are the same.
        double t = taper ?? 0;
        // Zero and null both come back as exactly 0. Outline compares the result with 0 to choose
        // between a cap and a tapered tip. An infinite taper of either sign is stretched to the
        // longer of size and stroke length; for example, size 16 and length 10 give 16.
        if (t == 0) return 0;
        // An infinite taper spans the whole stroke.
        if (double.IsInfinity(t)) return Math.Max(size, totalLength);
        // Any other finite value, negative or longer than the stroke, is returned as given, with
        // no clamping.
        return t;
    }

    /// <summary>
    /// The behaviour of a stroke at one of its two ends — the taper effect and end-cap style.
    /// </summary>
    public sealed record StrokeEnd
    {
        /// <summary>
        /// Whether the end is capped — drawn with a rounded termination. When
        /// <see langword="false"/> the end is flat. Used for both the start and the end.
        /// Default <see langword="true"/>.
        /// </summary>
        public bool Cap { get; init; } = true;

        /// <summary>
        /// How much to taper this end of the stroke, in canvas units of stroke length. Set
        /// <c>null</c> or <c>0</c> to disable. Default <see langword="null"/> (no taper).
        /// </summary>
        public double? Taper { get; init; }

        /// <summary>
        /// Optional <c>[0, 1] → [0, 1]</c> easing for this end of the stroke.
        /// Default <see langword="null"/>.
        /// </summary>
        public Func<double, double>? Easing { get; init; } = null;
    }
}

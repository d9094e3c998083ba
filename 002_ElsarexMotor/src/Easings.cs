/*
 * Easing curves that map progress t to eased progress; every one returns 0 at t = 0 and 1 at t =
 * 1.
 */
namespace Elsarex.Motor;

/// <summary>
/// Ports from tldraw utils/easings.ts.
/// </summary>
public static class Easings
{
    public static readonly Func<double, double> Linear = t => t;
    public static readonly Func<double, double> EaseOutQuad = t => t * (2 - t);
    public static readonly Func<double, double> EaseOutCubic = t => { var k = t - 1; return k * k * k + 1; };
    /// <summary>
    /// At t = 0.5 both branches give 0.5: 4·0.125, and -0.5·(-1)·(-1) + 1.
    /// </summary>
    public static readonly Func<double, double> EaseInOutCubic = t =>
        t < 0.5 ? 4 * t * t * t : (t - 1) * (2 * t - 2) * (2 * t - 2) + 1;
    public static readonly Func<double, double> EaseOutSine = t => Math.Sin((t * Math.PI) / 2);
}

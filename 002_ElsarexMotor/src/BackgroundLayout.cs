/*
 * Converts a content box and background settings into drawing geometry: Make pads the content into
 * a larger canvas, derives the corner radius and gets a shadow from ShadowFor, all scaled by the
 * shorter content edge.
 */
namespace Elsarex.Motor;

public readonly record struct ShadowLayer(double YOffset, double Radius, double Alpha);

public readonly record struct BackgroundLayout(Box Canvas, Box Card, double CornerRadius, ShadowLayer? Shadow)
{
    public static BackgroundLayout Make(Box content, AnnoBackground background)
    {
        if (background is null || !background.IsEnabled)
            return new(content, content, 0, null);

        var edge = Math.Min(content.W, content.H);
        // Example: a 400 by 300 box with Padding 0.08 has edge 300 and padding 24, giving a 448 by
        // 348 canvas.
        var padding = Math.Round(Math.Max(0, edge * Math.Clamp(background.Padding, 0, 1)));
        var canvas = new Box(
            content.X - padding,
            content.Y - padding,
            content.W + padding * 2,
            content.H + padding * 2);
        var corner = Math.Clamp(edge * Math.Clamp(background.CornerRadius, 0, 0.5), 0, edge / 2);
        return new(canvas, content, corner, ShadowFor(background.ShadowStyle, background.Shadow, edge));
    }

    public static ShadowLayer? ShadowFor(ShadowStyle style, double strength, double referenceEdge)
    {
        strength = Math.Clamp(strength, 0, 1);
        // The checks are written negated so that a NaN strength or edge also yields no shadow.
        if (!(strength > 0) || !(referenceEdge > 0))
            return null;

        var (radiusScale, offsetRatio, alphaScale) = style switch
        {
            ShadowStyle.Long => (1.2, 0.9, 0.85),
            ShadowStyle.Glow => (1.6, 0.0, 0.7),
            ShadowStyle.Crisp => (0.8, 0.2, 1.1),
            _ => (1.0, 0.3, 1.0)
        };
        var radius = referenceEdge * 0.17 * strength * radiusScale;
        // Default strength 0.36 gives 0.566, which is capped to 0.35; Glow then scales it to
        // 0.245.
        var alpha = Math.Min(0.5, Math.Min(0.35, 0.08 + strength * 1.35) * alphaScale);
        return new(radius * offsetRatio, radius, alpha);
    }
}

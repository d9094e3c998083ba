namespace Elsarex.Motor;

/// <summary>
/// The platform's text renderer.
/// </summary>
/// <remarks>
/// The interface splits measurement from rasterization: text extents can be
/// taken without drawing anything, while painting and export use glyph paths.
/// </remarks>
public interface ITextLayout
{
    /// <summary>Width and height of the rendered string.</summary>
    (double W, double H) Measure(TextProps props);

    /// <summary>The string's glyphs as a path.</summary>
    PathData GlyphPath(TextProps props);
}

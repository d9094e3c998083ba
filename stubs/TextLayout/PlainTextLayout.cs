// A stand-in for the platform's text renderer, which lies outside this project. Every character is
// a cell 0.6 font sizes wide and one line high, and its glyph is a plain box in that cell.
using Elsarex.Motor;

namespace Elsarex.Stubs;

/// <summary>
/// Measures text by its characters and lines, wrapping at the width when the text does not size
/// itself, and draws each glyph as a box.
/// </summary>
public sealed class PlainTextLayout : ITextLayout
{
    private const double CharWidth = 0.6;

    public (double W, double H) Measure(TextProps props)
    {
        var lines = Lines(props);
        double width = props.AutoSize ? lines.Max(l => l.Length) * CharWidth * props.FontSize : props.W;
        return (width, lines.Count * props.FontSize * TextMetrics.LineHeightMultiple);
    }

    public PathData GlyphPath(TextProps props)
    {
        var path = new PathData();
        double cell = CharWidth * props.FontSize, lineHeight = props.FontSize * TextMetrics.LineHeightMultiple;
        var lines = Lines(props);
        for (int row = 0; row < lines.Count; row++)
        {
            for (int column = 0; column < lines[row].Length; column++)
            {
                if (char.IsWhiteSpace(lines[row][column]))
                {
                    continue;
                }
                double x = column * cell + cell * 0.1, y = row * lineHeight + props.FontSize * 0.2;
                path.MoveTo(new Vec(x, y))
                    .LineTo(new Vec(x + cell * 0.8, y))
                    .LineTo(new Vec(x + cell * 0.8, y + props.FontSize))
                    .LineTo(new Vec(x, y + props.FontSize))
                    .Close();
            }
        }
        return path;
    }

    /// <summary>The text's lines, each cut into as many as its width needs when it wraps.</summary>
    private static List<string> Lines(TextProps props)
    {
        var lines = props.Text.Split('\n');
        if (props.AutoSize)
        {
            return [.. lines];
        }
        int perLine = Math.Max(1, (int)(props.W / (CharWidth * props.FontSize)));
        return [.. lines.SelectMany(l => l.Length == 0 ? [l] : l.Chunk(perLine).Select(c => new string(c)))];
    }
}

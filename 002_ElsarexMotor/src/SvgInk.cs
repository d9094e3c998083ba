namespace Elsarex.Motor;

/// <summary>Receives the path of a rendered ink stroke.</summary>
public sealed class InkPathSink
{
    public PathData Path { get; } = new();
}

/// <summary>Renders freehand ink as a filled outline path.</summary>
public static class SvgInk
{
    /// <summary>
    /// The stroke outline as one closed path, smoothed with quadratic curves through the midpoints
    /// between outline points. No outline points give an empty path.
    /// </summary>
    public static InkPathSink Render(IReadOnlyList<Vec> points, StrokeOptions options)
    {
        var sink = new InkPathSink();
        var outline = StrokeOutline.GetStroke(points, options);
        if (outline.Count == 0)
        {
            return sink;
        }
        sink.Path.MoveTo(outline[0]);
        for (int i = 0; i < outline.Count; i++)
        {
            sink.Path.QuadTo(outline[i], Vec.Med(outline[i], outline[(i + 1) % outline.Count]));
        }
        sink.Path.Close();
        return sink;
    }
}

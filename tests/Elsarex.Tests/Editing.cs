using Elsarex.Motor;
using Elsarex.Stubs;

namespace Elsarex.Tests;

/// <summary>
/// An editor over a 1000×800 capture shown at its own size, so screen and page points agree, and
/// the pointer gestures a host sends it.
/// </summary>
internal sealed class Editing
{
    public AnnoEditor Editor { get; } = new(new PlainTextLayout())
    {
        Viewport = new AnnoViewport { FrameWidth = 1000, FrameHeight = 800, ImageWidth = 1000, ImageHeight = 800 },
    };

    public AnnoDocument Document => Editor.Document;

    public static PointerInfo At(double x, double y, bool shift = false, bool alt = false) =>
        new(new Vec(x, y), new Vec(x, y)) { Shift = shift, Alt = alt };

    /// <summary>
    /// Presses at the first point, moves through the others and releases at the last; gives the
    /// topmost shape.
    /// </summary>
    public AnnoShape? Drag(AnnotationTool tool, bool shift = false, bool alt = false, params (double X, double Y)[] path)
    {
        Editor.Tool = tool;
        return Drag(shift, alt, path);
    }

    public AnnoShape? Drag(bool shift, bool alt, params (double X, double Y)[] path)
    {
        Editor.PointerDown(At(path[0].X, path[0].Y, shift, alt));
        foreach (var (x, y) in path.Skip(1))
        {
            Editor.PointerMove(At(x, y, shift, alt));
        }
        Editor.PointerUp(At(path[^1].X, path[^1].Y, shift, alt));
        return Editor.Shapes.LastOrDefault();
    }

    public AnnoShape Rectangle(double x, double y, double w, double h) =>
        Drag(AnnotationTool.Rectangle, false, false, (x, y), (x + w, y + h))!;

    public AnnoShape Shape(AnnoShapeId id) => Document.Shape(id)!;
}

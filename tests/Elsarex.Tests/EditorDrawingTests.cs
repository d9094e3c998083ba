/*
 * Draws shapes by pointer drags and checks what each tool produces. Box tools span a drag's first
 * and last points. Shift makes squares, and a click gives a default size. The file also covers
 * freehand strokes, line and arrow bindings, the 15° arrow snap, and numbered circles counting up.
 */
using Elsarex.Motor;

namespace Elsarex.Tests;

public class EditorDrawingTests
{
    [Theory]
    [InlineData(AnnotationTool.Rectangle)]
    [InlineData(AnnotationTool.FilledRectangle)]
    [InlineData(AnnotationTool.Ellipse)]
    [InlineData(AnnotationTool.Highlight)]
    [InlineData(AnnotationTool.Pixelate)]
    [InlineData(AnnotationTool.Blur)]
    public void A_drag_draws_a_box_shape_of_the_tool_and_selects_it(AnnotationTool tool)
    {
        var e = new Editing();
        // Only the first and last points count: (300, 200) and (100, 150) give origin (100, 150)
        // and size 200 × 50.
        var shape = e.Drag(tool, false, false, (300, 200), (250, 230), (100, 150))!;

        Assert.Equal(tool, shape.Tool);
        Assert.Equal((100d, 150d), (shape.X, shape.Y));
        Assert.Equal(new Box(0, 0, 200, 50), e.Document.Geometry(shape).Bounds);
        Assert.Equal(AnnotationTool.Select, e.Editor.Tool);
        Assert.Equal([shape.Id], e.Editor.SelectedIds);
    }

    [Fact]
    public void Shift_draws_a_square_away_from_the_origin_and_a_click_gives_the_default_size()
    {
        var e = new Editing();
        // The drag goes 100 left and 40 up. Shift uses the larger 100 for both sides toward the
        // pointer, so the origin lands at (200, 200).
        var square = e.Drag(AnnotationTool.Rectangle, true, false, (300, 300), (200, 260))!;
        Assert.Equal((200d, 200d, 100d, 100d), (square.X, square.Y, square.GeoProps!.W, square.GeoProps.H));

        // 8% of the longer image side, 1000, but never under 48.
        var clicked = e.Drag(AnnotationTool.Ellipse, false, false, (500, 500))!;
        Assert.Equal((80d, 80d), (clicked.GeoProps!.W, clicked.GeoProps.H));
    }

    [Fact]
    public void A_freehand_stroke_is_kept_relative_to_its_first_point_closed_when_its_ends_meet()
    {
        var e = new Editing();
        var open = e.Drag(AnnotationTool.Freehand, false, false, (100, 100), (150, 120), (200, 100))!;
        Assert.Equal((100d, 100d), (open.X, open.Y));
        // Points are offsets from the first, and without a pen each carries pressure 0.5.
        Assert.Equal([new Vec(0, 0, 0.5), new Vec(50, 20, 0.5), new Vec(100, 0, 0.5)], open.DrawProps!.Points);
        Assert.True(open.DrawProps.IsComplete);
        Assert.False(open.DrawProps.IsClosed);

        // The last point (305, 305) lands near enough to the first (300, 300) for the stroke to be
        // closed.
        var loop = e.Drag(AnnotationTool.Freehand, false, false, (300, 300), (400, 300), (400, 400), (305, 305))!;
        Assert.True(loop.DrawProps!.IsClosed);

        // A click with no movement adds no freehand shape, so the count stays two.
        e.Drag(AnnotationTool.Freehand, false, false, (600, 600));
        Assert.Equal(2, e.Editor.Shapes.Count);
    }

    [Fact]
    public void Line_and_arrow_bind_their_ends_to_the_shapes_under_them()
    {
        var e = new Editing();
        var from = e.Rectangle(100, 100, 100, 100);
        var to = e.Rectangle(500, 100, 100, 100);
        // The start lies inside from and the end inside to. With the second flag set the end
        // binding is precise, anchored at ((525 − 500) / 100, (175 − 100) / 100) = (0.25, 0.75).
        var arrow = e.Drag(AnnotationTool.Arrow, false, true, (150, 150), (525, 175))!;

        var bindings = e.Document.ArrowBindings(arrow.Id);
        Assert.Equal((from.Id, to.Id), (bindings.Start!.ToId, bindings.End!.ToId));
        Assert.Equal(new Vec(0.25, 0.75), bindings.End.NormalizedAnchor);
        Assert.True(bindings.End.IsPrecise);
        Assert.Equal(AnnotationTool.Arrow, arrow.Tool);

        // A line drawn over empty page binds neither end.
        var line = e.Drag(AnnotationTool.Line, false, false, (300, 400), (400, 420))!;
        Assert.Equal(AnnotationTool.Line, line.Tool);
        Assert.Equal((null, null), (e.Document.ArrowBindings(line.Id).Start, e.Document.ArrowBindings(line.Id).End));
    }

    [Fact]
    public void Shift_snaps_an_arrow_to_15_degrees_and_a_tiny_one_is_dropped()
    {
        var e = new Editing();
        // The drag is about 4.6° off level, so Shift snaps it to 0° and keeps its length, √(100² +
        // 8²) ≈ 100.32.
        var arrow = e.Drag(AnnotationTool.Arrow, true, false, (100, 100), (200, 108))!;
        Assert.Equal(0, arrow.ArrowProps!.End.Y, 9);
        Assert.Equal(Math.Sqrt(100 * 100 + 8 * 8), arrow.ArrowProps.End.X, 9);

        // A (2, 1) drag is too short and leaves nothing, so only the first arrow remains.
        e.Drag(AnnotationTool.Arrow, false, false, (300, 300), (302, 301));
        Assert.Single(e.Editor.Shapes);
    }

    [Fact]
    public void Numbered_circles_count_up_from_the_highest_number()
    {
        var e = new Editing();
        var values = Enumerable.Range(0, 3).Select(i =>
            e.Drag(AnnotationTool.NumberedCircle, false, false, (100 + i * 100, 100))!.NumberedProps!.Value);
        Assert.Equal([1, 2, 3], values);

        // Centred on the click, 3.9% of the longer image side across.
        var circle = e.Editor.Shapes[^1];
        // For the click at (300, 100), a diameter of 39 puts the origin at 300 − 19.5 and 100 −
        // 19.5.
        Assert.Equal((39d, 280.5d, 80.5d), (circle.NumberedProps!.Diameter, circle.X, circle.Y));
    }
}

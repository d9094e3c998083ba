/*
 * Exercises editing of shapes already on the page. It covers text entry and stopping, removal of
 * empty text, and alignment that keeps an edge fixed. It also covers click, Shift-click and
 * marquee selection, moving within page limits, and the resize and rotate handles, where side and
 * corner handles treat text differently.
 */
using Elsarex.Motor;

namespace Elsarex.Tests;

public class EditorEditingTests
{
    [Fact]
    public void Text_is_created_edited_stopped_and_edited_again()
    {
        var e = new Editing();
        e.Editor.CurrentTextAlign = TextAlign.End;
        e.Drag(AnnotationTool.Text, false, false, (500, 300));
        var id = e.Editor.EditingTextId!.Value;
        var x = e.Shape(id).X;

        // 48-point cells are 28.8 wide; end alignment keeps the right edge where it was.
        e.Editor.UpdateEditingText(id, "Hello");
        // Five cells make 144, so x moves 144 left while x plus the width stays at the click's
        // 500.
        Assert.Equal(x - 5 * 28.8, e.Shape(id).X, 9);
        Assert.Equal(500, e.Shape(id).X + e.Document.Geometry(e.Shape(id)).Bounds.W, 9);
        e.Editor.StopEditingText();
        Assert.Null(e.Editor.EditingTextId);
        Assert.Equal(AnnotationTool.Select, e.Editor.Tool);

        // Picking Text while a text is edited under Select keeps Text.
        var changes = 0;
        e.Editor.ToolChanged += () => changes++;
        e.Editor.StartEditingText(id);
        // Restarting the edit and picking Text fire ToolChanged exactly once between them.
        e.Editor.Tool = AnnotationTool.Text;
        Assert.Equal((AnnotationTool.Text, 1), (e.Editor.Tool, changes));

        // The text spans 356 to 500, so a Text click at 450 keeps editing it instead of adding a
        // second text.
        e.Drag(AnnotationTool.Text, false, false, (450, 300));
        Assert.Equal(id, e.Editor.EditingTextId);
        Assert.Single(e.Editor.Shapes);
    }

    [Fact]
    public void Text_left_empty_is_removed_when_editing_stops()
    {
        var e = new Editing();
        e.Drag(AnnotationTool.Text, false, false, (500, 300));
        e.Editor.UpdateEditingText(e.Editor.EditingTextId!.Value, "  ");
        // A Select click on empty page stops the edit, and the whitespace-only text is removed.
        e.Drag(AnnotationTool.Select, false, false, (100, 100));
        Assert.Empty(e.Editor.Shapes);
    }

    [Theory]
    [InlineData(TextAlign.Start, 300)]
    [InlineData(TextAlign.Middle, 300 - 28.8)]
    [InlineData(TextAlign.End, 300 - 2 * 28.8)]
    public void Aligned_text_keeps_its_edge_as_it_grows(TextAlign align, double expectedX)
    {
        var e = new Editing();
        var text = new AnnoShape { X = 300, Kind = new AnnoShapeKind.Text(new TextProps { Text = "ab", Align = align }) };
        e.Editor.AddShapes([text]);
        // Going from two to four cells adds 57.6: Start keeps x, Middle moves it left by half
        // that, End by all of it.
        e.Editor.UpdateEditingText(text.Id, "abcd");
        Assert.Equal(expectedX, e.Shape(text.Id).X, 9);
    }

    [Fact]
    public void Click_shift_click_marquee_select_all_and_delete()
    {
        var e = new Editing();
        var a = e.Rectangle(100, 100, 100, 100);
        var b = e.Rectangle(300, 100, 100, 100);
        var c = e.Rectangle(600, 500, 100, 100);
        e.Editor.Tool = AnnotationTool.Select;

        // An unfilled rectangle is hit on its outline, not its inside: 102 is 2 from a's left
        // edge, while (150, 150) is its centre.
        Assert.Equal(a.Id, e.Editor.HitShape(new Vec(102, 150))!.Id);
        Assert.Null(e.Editor.HitShape(new Vec(150, 150)));
        // A plain click selects a, Shift-click on b adds it, and a second Shift-click on b takes
        // it out again.
        e.Drag(false, false, (100, 150));
        Assert.Equal([a.Id], e.Editor.SelectedIds);
        e.Drag(true, false, (300, 150));
        Assert.Equal([a.Id, b.Id], e.Editor.SelectedIds.ToHashSet());
        e.Drag(true, false, (300, 150));
        Assert.Equal([a.Id], e.Editor.SelectedIds);

        // A marquee from empty page picks every shape it touches.
        e.Drag(false, false, (650, 550), (350, 150));
        // The marquee spans x 350–650 and y 150–550, crossing b (300–400, 100–200) and c (600–700,
        // 500–600) but not a.
        Assert.Equal([b.Id, c.Id], e.Editor.SelectedIds.ToHashSet());
        Assert.Equal([b.Id, c.Id], e.Editor.ShapesIn(new Box(350, 150, 300, 400)).Select(s => s.Id));

        e.Editor.SelectAll();
        Assert.Equal(3, e.Editor.SelectedIds.Count);
        e.Editor.DeleteSelected();
        Assert.Empty(e.Editor.Shapes);
    }

    [Fact]
    public void A_marquee_picks_shapes_it_crosses_holds_or_lies_inside()
    {
        var e = new Editing();
        var filled = e.Drag(AnnotationTool.FilledRectangle, false, false, (100, 100), (400, 400))!;
        var ellipse = e.Drag(AnnotationTool.Ellipse, false, false, (500, 100), (700, 300))!;
        var stroke = e.Drag(AnnotationTool.Freehand, false, false, (100, 500), (300, 500), (300, 700))!;
        var rotated = new AnnoShape { X = 850, Y = 500, Rotation = Math.PI / 4, Kind = new AnnoShapeKind.Geo(new GeoProps()) };
        e.Editor.AddShapes([rotated]);

        // A filled rectangle counts its inside, so a marquee wholly within it picks it.
        Assert.Equal([filled.Id], e.Editor.ShapesIn(new Box(200, 200, 10, 10)).Select(s => s.Id));
        // Inside the ellipse's box but beyond its curve.
        Assert.Empty(e.Editor.ShapesIn(new Box(505, 105, 20, 20)));
        // This box crosses the ellipse's top at (600, 100).
        Assert.Equal([ellipse.Id], e.Editor.ShapesIn(new Box(590, 90, 20, 20)).Select(s => s.Id));
        // This box sits in the open corner of the bent stroke and touches none of it.
        Assert.Empty(e.Editor.ShapesIn(new Box(150, 550, 100, 100)));
        Assert.Equal([stroke.Id], e.Editor.ShapesIn(new Box(50, 450, 300, 300)).Select(s => s.Id));
        // The rotated square's corner reaches left of its origin.
        Assert.Equal([rotated.Id], e.Editor.ShapesIn(new Box(790, 560, 20, 20)).Select(s => s.Id));
    }

    [Fact]
    public void Dragging_and_nudging_move_the_selection_inside_the_page_limits()
    {
        var e = new Editing();
        var box = e.Rectangle(100, 100, 100, 100);
        e.Editor.PageLimits = new Box(0, 0, 1000, 800);

        // Shift held while dragging keeps the larger axis of the drag.
        e.Editor.PointerDown(Editing.At(100, 120));
        e.Editor.PointerMove(Editing.At(160, 140, shift: true));
        e.Editor.PointerUp(Editing.At(160, 140, shift: true));
        Assert.Equal((160d, 100d, 100d), (e.Shape(box.Id).X, e.Shape(box.Id).Y, e.Shape(box.Id).GeoProps!.W));
        // Grabbing inside the selection moves it too.
        e.Drag(false, false, (200, 130), (1540, 140));
        // The 1340 move right stops at 1000 − 100 = 900, while the 10 down applies in full.
        Assert.Equal((900d, 110d), (e.Shape(box.Id).X, e.Shape(box.Id).Y));

        e.Editor.NudgeSelected(-10, 1000);
        // The 1000 down stops at 800 − 100 = 700.
        Assert.Equal((890d, 700d), (e.Shape(box.Id).X, e.Shape(box.Id).Y));
        // A nudge against the limits records no undo step.
        e.Editor.NudgeSelected(0, 5);
        // With no step from the blocked nudge, this Undo reverts the (−10, 1000) nudge.
        e.Editor.Undo();
        Assert.Equal((900d, 110d), (e.Shape(box.Id).X, e.Shape(box.Id).Y));
    }

    [Fact]
    public void Corner_and_side_handles_resize_and_shift_keeps_the_ratio()
    {
        var e = new Editing();
        var box = e.Rectangle(100, 100, 200, 100);
        Assert.Equal(HandleKind.BottomRight, e.Editor.HandleAt(new Vec(300, 200))!.Value.Kind);

        e.Drag(false, false, (300, 200), (400, 250));
        Assert.Equal((300d, 150d), (e.Shape(box.Id).GeoProps!.W, e.Shape(box.Id).GeoProps!.H));
        // Shift keeps the 2:1 ratio: the width grows to 600, so the height becomes 300 instead of
        // following the pointer's y.
        e.Drag(true, false, (400, 250), (700, 260));
        Assert.Equal((600d, 300d), (e.Shape(box.Id).GeoProps!.W, e.Shape(box.Id).GeoProps!.H));

        // Dragging the left side past the right one flips the box over it.
        e.Drag(false, false, (100, 250), (800, 250));
        // The left side goes from 100 to 800 while the right stays at 700, so the box spans 700 to
        // 800.
        Assert.Equal((700d, 100d, 100d), (e.Shape(box.Id).X, e.Shape(box.Id).Y, e.Shape(box.Id).GeoProps!.W));
    }

    [Fact]
    public void A_side_handle_reflows_text_and_a_corner_scales_its_font()
    {
        var e = new Editing();
        var text = new AnnoShape { X = 100, Y = 100, Kind = new AnnoShapeKind.Text(new TextProps { Text = "abcdefghij" }) };
        e.Editor.AddShapes([text]);
        var (w, h) = e.Document.TextLayout.Measure(text.TextProps!);

        // Pulling the right side in to half the width wraps the text onto two lines at the same
        // font size and turns off auto-sizing.
        e.Drag(false, false, (100 + w, 100 + h / 2), (100 + w / 2, 100 + h / 2));
        var reflowed = e.Shape(text.Id).TextProps!;
        Assert.Equal((w / 2, false, 48d), (reflowed.W, reflowed.AutoSize, reflowed.FontSize));
        Assert.Equal(2 * h, e.Document.Geometry(e.Shape(text.Id)).Bounds.H, 9);

        // The corner goes from (w / 2, 2h) to (w, 4h), doubling the box, so the 48 font becomes
        // 96.
        e.Drag(false, false, (100 + w / 2, 100 + 2 * h), (100 + w, 100 + 4 * h));
        Assert.Equal(96, e.Shape(text.Id).TextProps!.FontSize, 9);
    }

    [Fact]
    public void The_rotate_handle_turns_the_selection_and_shift_snaps_to_15_degrees()
    {
        var e = new Editing();
        var box = e.Rectangle(100, 100, 100, 100);
        // The top-right rotate handle sits 14 pixels out from the corner, away from the centre.
        var handle = new Vec(200 + 14 / Math.Sqrt(2), 100 - 14 / Math.Sqrt(2));
        Assert.True(e.Editor.HandleAt(handle)!.Value.IsRotate);

        // From the centre (150, 150) the handle lies at −45° and (250, 240) at about 42°. That is
        // a turn near 87°, which Shift snaps to 90°.
        e.Drag(true, false, (handle.X, handle.Y), (250, 240));
        Assert.Equal(Math.PI / 2, e.Shape(box.Id).Rotation, 9);
        // A quarter turn about its centre leaves a square's page bounds where they were.
        var bounds = e.Document.PageBounds(box.Id)!.Value;
        Assert.Equal([100, 100, 100, 100], new[] { bounds.X, bounds.Y, bounds.W, bounds.H }, (a, b) => Math.Abs(a - b) < 1e-9);
    }
}

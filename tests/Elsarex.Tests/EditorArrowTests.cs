/*
 * Drives the editor through the Editing harness to check arrows and history. An arrow end dragged
 * onto a shape binds to it and comes free when dragged off. The middle handle sets the bend. A
 * bound end follows its shape and loses the binding when the shape is deleted. Undo and redo step
 * through changes, a new change drops pending redo steps, and only the latest 200 steps are kept.
 */
using Elsarex.Motor;

namespace Elsarex.Tests;

public class EditorArrowTests
{
    [Fact]
    public void An_end_handle_moves_and_rebinds_the_end_and_the_middle_handle_bends_the_arrow()
    {
        var e = new Editing();
        var target = e.Rectangle(500, 300, 100, 100);
        var arrow = e.Drag(AnnotationTool.Arrow, false, false, (100, 100), (300, 100))!;

        Assert.Equal(HandleKind.ArrowEnd, e.Editor.HandleAt(new Vec(300, 100))!.Value.Kind);
        e.Drag(false, false, (300, 100), (550, 350));
        Assert.Equal(target.Id, e.Document.ArrowBindings(arrow.Id).End!.ToId);
        // An imprecise binding aims at the centre and stops short of the outline.
        var info = e.Document.ArrowInfo(arrow.Id)!;
        // Arrow coordinates are relative to its start (100, 100), so the target centre (550, 350)
        // reads as (450, 250). The end point stays left of x 400, the outline, and above the line
        // to the centre there, 250 × 400 / 450.
        Assert.Equal(new Vec(450, 250), info.End.Handle);
        Assert.True(info.End.Point.X < 400 && info.End.Point.Y < 250 * 400 / 450);

        e.Drag(false, false, (550, 350), (800, 350));
        Assert.Null(e.Document.ArrowBindings(arrow.Id).End);
        // Off the target the end is free at the pointer: (800, 350) less the start (100, 100).
        Assert.Equal(new Vec(700, 250), e.Shape(arrow.Id).ArrowProps!.End);

        // The middle of the chord from (100, 100) to (800, 350), pulled 50 across it.
        var middle = e.Editor.HandleAt(new Vec(450, 225))!.Value;
        Assert.Equal(HandleKind.ArrowMiddle, middle.Kind);
        // The chord runs (700, 250), so (−250, 700) lies square to it; its unit vector times 50 is
        // the pointer offset that should become a bend of 50.
        var across = Vec.Mul(new Vec(-250, 700).Uni, 50);
        e.Drag(false, false, (450, 225), (450 + across.X, 225 + across.Y));
        Assert.Equal(50, e.Shape(arrow.Id).ArrowProps!.Bend, 9);
        var curved = e.Document.ArrowInfo(arrow.Id)!;
        Assert.False(curved.IsStraight);
        Assert.Equal(new Vec(350 + across.X, 125 + across.Y).X, curved.Middle.X, 6);
    }

    [Fact]
    public void Moving_a_bound_shape_carries_the_arrow_end_and_deleting_it_drops_the_binding()
    {
        var e = new Editing();
        var target = e.Rectangle(400, 100, 100, 100);
        var arrow = e.Drag(AnnotationTool.Arrow, false, false, (100, 150), (450, 150))!;
        // The end stops 10 before the outline, plus half of each stroke (4.44 at slider width 4).
        Assert.Equal(400 - 10 - 40 / 9d, e.Document.ArrowInfo(arrow.Id)!.End.Point.X + 100, 9);

        e.Editor.SelectedIds = [target.Id];
        e.Editor.NudgeSelected(0, 100);
        var moved = e.Document.ArrowInfo(arrow.Id)!;
        // Nudged 100 down, the target centre moves to (450, 250), which is (350, 100) from the
        // arrow's start.
        Assert.Equal(new Vec(350, 100), moved.End.Handle);

        e.Editor.DeleteSelected();
        Assert.Null(e.Document.ArrowBindings(arrow.Id).End);
    }

    [Fact]
    public void Every_change_can_be_undone_and_redone_and_a_new_change_ends_the_redo_branch()
    {
        var e = new Editing();
        Assert.False(e.Editor.CanUndo);
        var box = e.Rectangle(100, 100, 100, 100);
        e.Editor.NudgeSelected(10, 0);
        e.Editor.ApplyStyleToSelection(s => s with { Opacity = 0.5 });

        e.Editor.Undo();
        Assert.Equal((110d, 1d), (e.Shape(box.Id).X, e.Shape(box.Id).Opacity));
        e.Editor.Undo();
        e.Editor.Undo();
        Assert.Empty(e.Editor.Shapes);
        Assert.False(e.Editor.CanUndo);
        // Nothing is left to undo, so this extra Undo must change nothing.
        e.Editor.Undo();

        e.Editor.Redo();
        e.Editor.Redo();
        Assert.Equal(110, e.Shape(box.Id).X);
        Assert.True(e.Editor.CanRedo);
        // A fresh change while the opacity step is still redoable discards it, so the next Redo
        // does nothing.
        e.Editor.SetCrop(new Box(0, 0, 500, 500));
        Assert.False(e.Editor.CanRedo);
        e.Editor.Redo();
        Assert.Equal(1, e.Shape(box.Id).Opacity);
    }

    [Fact]
    public void History_keeps_the_last_200_steps()
    {
        var e = new Editing();
        e.Rectangle(100, 100, 100, 100);
        for (int i = 0; i < 250; i++)
        {
            e.Editor.NudgeSelected(1, 0);
        }
        for (int i = 0; i < 250; i++)
        {
            e.Editor.Undo();
        }
        // 250 nudges carry x to 350, but only 200 undos take effect, leaving 150; the rectangle
        // stays because its creation step fell out of the history.
        Assert.Equal(150, e.Editor.Shapes.Single().X);
    }
}

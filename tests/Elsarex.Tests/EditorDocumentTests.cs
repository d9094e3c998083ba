/*
 * Checks document-wide editor settings. These cover how the stroke slider converts to page widths,
 * that restyling touches only the selection, how background edits merge into undo steps, and crop
 * and document replacement. It also checks how BackgroundLayout pads the canvas and sizes the
 * shadow for each style.
 */
using Elsarex.Motor;

namespace Elsarex.Tests;

public class EditorDocumentTests
{
    [Theory]
    [InlineData(1800, 4, 8)]
    [InlineData(1800, 0.2, 1)]
    [InlineData(0, 4, 4)]
    public void The_stroke_slider_maps_to_page_widths_on_a_900_pixel_scale(double imageWidth, double slider, double page)
    {
        var editor = new Editing().Editor;
        // With ImageHeight 0 the width alone sets the scale, width / 900 in these rows: 1800
        // doubles the slider, and 0 leaves slider and page equal.
        editor.Viewport = editor.Viewport with { ImageWidth = imageWidth, ImageHeight = 0 };
        // The 0.2 row comes out at 1 rather than 0.2 × 2 = 0.4, and converting 1 back gives 0.5.
        Assert.Equal(page, editor.PageStrokeWidth(slider), 9);
        Assert.Equal(imageWidth == 0 ? page : page / 2, editor.SliderStrokeWidth(page), 9);
    }

    [Fact]
    public void Restyling_changes_only_the_selection()
    {
        var e = new Editing();
        var kept = e.Rectangle(100, 100, 100, 100);
        var styled = e.Rectangle(300, 100, 100, 100);
        var blue = new AnnotationSwatch(0, 0, 1);
        // Only the second rectangle, selected after it was drawn, turns blue; the first keeps the
        // default red.
        e.Editor.ApplyStyleToSelection(s => s with { Kind = new AnnoShapeKind.Geo(s.GeoProps! with { Swatch = blue }) });
        Assert.Equal((Swatches.Red, blue), (e.Shape(kept.Id).Swatch, e.Shape(styled.Id).Swatch));
    }

    [Fact]
    public void Background_edits_coalesce_until_the_change_ends_and_off_is_stored_as_none()
    {
        var e = new Editing();
        e.Editor.SetBackground(AnnoBackground.FromColor(Swatches.Red));
        // The coalesced 0.1 and 0.2 edits share one step, separate from the 0.08 step before them,
        // so the undos below go 0.3, 0.2, then straight to 0.08.
        e.Editor.SetBackground(AnnoBackground.FromColor(Swatches.Red) with { Padding = 0.1 }, coalesce: true);
        e.Editor.SetBackground(AnnoBackground.FromColor(Swatches.Red) with { Padding = 0.2 }, coalesce: true);
        e.Editor.EndBackgroundChange();
        // After EndBackgroundChange, a coalesced edit starts a new step instead of joining the 0.2
        // one.
        e.Editor.SetBackground(AnnoBackground.FromColor(Swatches.Red) with { Padding = 0.3 }, coalesce: true);
        e.Editor.SetBackground(new AnnoBackground { Kind = BackgroundKind.Solid });
        Assert.Null(e.Document.Background);

        e.Editor.Undo();
        Assert.Equal(0.3, e.Document.Background!.Padding);
        e.Editor.Undo();
        Assert.Equal(0.2, e.Document.Background!.Padding);
        e.Editor.Undo();
        Assert.Equal(0.08, e.Document.Background!.Padding);
    }

    [Fact]
    public void Crop_and_replacing_the_document()
    {
        var e = new Editing();
        e.Editor.SetCrop(new Box(10, 10, 500, 400));
        // Setting the same crop again adds no step: one undo brings back no crop.
        e.Editor.SetCrop(new Box(10, 10, 500, 400));
        Assert.Equal(new Box(10, 10, 500, 400), e.Document.Crop);
        e.Editor.Undo();
        Assert.Null(e.Document.Crop);

        var shape = new AnnoShape { Kind = new AnnoShapeKind.Highlight(new HighlightProps()) };
        e.Editor.SelectedIds = [shape.Id];
        // ReplaceDocument swaps shapes, crop and background together and clears both the selection
        // and the whole history.
        e.Editor.ReplaceDocument([shape], crop: new Box(0, 0, 10, 10), background: AnnoBackground.FromColor(Swatches.Red));
        Assert.Equal([shape], e.Editor.Shapes);
        Assert.Equal((new Box(0, 0, 10, 10), BackgroundKind.Solid), (e.Document.Crop, e.Document.Background!.Kind));
        Assert.Empty(e.Editor.SelectedIds);
        Assert.False(e.Editor.CanUndo || e.Editor.CanRedo);
    }

    [Fact]
    public void The_background_pads_the_canvas_rounds_the_card_and_casts_a_shadow()
    {
        var content = new Box(0, 0, 1000, 600);
        var layout = BackgroundLayout.Make(content, AnnoBackground.FromGradient(
            new BackgroundPresets.Gradient([Swatches.Red, new AnnotationSwatch(0, 0, 1)], 0, 0, 1, 1)));
        // The 1000 × 600 card is padded by 48 on every side. The shadow radius is 600 × 0.17 ×
        // 0.36 = 36.72, with a y offset of 0.3 of that.
        Assert.Equal(new Box(-48, -48, 1096, 696), layout.Canvas);
        Assert.Equal(content, layout.Card);
        Assert.Equal(10.8, layout.CornerRadius, 9);
        Assert.Equal(new ShadowLayer(600 * 0.17 * 0.36 * 0.3, 600 * 0.17 * 0.36, 0.35), layout.Shadow);

        // A gradient background with nothing else set gives no padding, no rounding and no shadow.
        Assert.Equal(new BackgroundLayout(content, content, 0, null), BackgroundLayout.Make(content, new AnnoBackground { Kind = BackgroundKind.Gradient }));
    }

    [Theory]
    [InlineData(ShadowStyle.Glow, 0.36, 0, 1.6, 0.245)]
    [InlineData(ShadowStyle.Crisp, 1, 0.2, 0.8, 0.385)]
    [InlineData(ShadowStyle.Soft, 0, 0, 0, 0)]
    public void Shadow_styles_scale_offset_radius_and_alpha(ShadowStyle style, double strength, double offsetRatio, double radiusScale, double alpha)
    {
        var shadow = BackgroundLayout.ShadowFor(style, strength, 100);
        // Strength 0 yields no shadow. Crisp at strength 1 and size 100 has radius 100 × 0.17 ×
        // 0.8 = 13.6 and offset 2.72; Glow has no offset.
        if (strength == 0)
        {
            Assert.Null(shadow);
            return;
        }
        var radius = 100 * 0.17 * strength * radiusScale;
        Assert.Equal(radius * offsetRatio, shadow!.Value.YOffset, 9);
        Assert.Equal(radius, shadow.Value.Radius, 9);
        Assert.Equal(alpha, shadow.Value.Alpha, 9);
    }
}

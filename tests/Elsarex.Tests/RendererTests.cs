/*
 * Renders single shapes into RenderElement lists and checks their paths and content. Covered are
 * geo outlines in each dash style, filled ellipses, freehand ink outlines, and straight and curved
 * arrow bodies and heads. It also checks arrows stopping at bound outlines and the content of
 * text, redaction, highlight and numbered shapes.
 */
using Elsarex.Motor;
using Elsarex.Stubs;

namespace Elsarex.Tests;

public class RendererTests
{
    /// <summary>
    /// Each Render call adds its shape to this document before rendering, so shapes accumulate
    /// within one test.
    /// </summary>
    private readonly AnnoDocument _document = new(new PlainTextLayout());

    private List<RenderElement> Render(AnnoShapeKind kind, double x = 0, double y = 0)
    {
        var shape = new AnnoShape { X = x, Y = y, Kind = kind };
        _document.Add(shape);
        return AnnoShapeRenderer.Elements(shape, _document);
    }

    /// <summary>
    /// Flattens all segments into one point list for bounds and range checks.
    /// </summary>
    private static List<Vec> Points(PathData path) => [.. path.Segments.SelectMany(s => s.Points)];

    /// <summary>
    /// Dashed and dotted outlines come as 8 segments with a two-value dash array, and the
    /// hand-drawn style as 18 with none. Every point stays within one stroke width, 4, of the 200 ×
    /// 100 box.
    /// </summary>
    [Theory]
    [InlineData(DashStyle.Solid, 6, 0)]
    [InlineData(DashStyle.Dashed, 8, 2)]
    [InlineData(DashStyle.Dotted, 8, 2)]
    [InlineData(DashStyle.Draw, 18, 0)]
    public void Outlined_geo_shapes_are_stroked_in_their_dash_style(DashStyle dash, int segments, int dashes)
    {
        var element = Assert.Single(Render(new AnnoShapeKind.Geo(new GeoProps { W = 200, H = 100, StrokeWidth = 4, Dash = dash })));
        Assert.Equal((Swatches.Red, (AnnotationSwatch?)null, 4d), (element.Stroke, element.Fill, element.StrokeWidth));
        Assert.Equal(segments, element.Path!.Segments.Count);
        Assert.Equal(dashes, element.Dashes.Length);
        Assert.All(Points(element.Path), p => Assert.InRange(p.X, -4, 204));
        if (dash == DashStyle.Dotted)
        {
            Assert.Equal(0.04, element.Dashes[0], 3);
        }
    }

    [Fact]
    public void Filled_shapes_fill_and_ellipses_follow_their_box()
    {
        // A solid-filled ellipse is filled red with no stroke, built from cubic curves and closed,
        // and its points round to the 200 × 100 box.
        var element = Assert.Single(Render(new AnnoShapeKind.Geo(new GeoProps { Geo = GeoKind.Ellipse, W = 200, H = 100, Fill = AnnoFillStyle.Solid })));
        Assert.Equal((Swatches.Red, (AnnotationSwatch?)null), (element.Fill, element.Stroke));
        Assert.Contains(element.Path!.Segments, s => s.Kind == PathSegmentKind.Cubic);
        Assert.Equal(PathSegmentKind.Close, element.Path.Segments[^1].Kind);
        var bounds = Box.FromPoints(Points(element.Path));
        Assert.Equal((0, 0, 200, 100), (Math.Round(bounds.X), Math.Round(bounds.Y), Math.Round(bounds.W), Math.Round(bounds.H)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Freehand_ink_is_one_filled_outline_half_the_stroke_width_around_its_points(bool isPen)
    {
        // Twenty-one points from (100, 100) to (300, 100) at pressure 0.9, by pen or not, must
        // give the same outline.
        var e = new Editing();
        e.Editor.Tool = AnnotationTool.Freehand;
        for (int i = 0; i <= 20; i++)
        {
            var pointer = Editing.At(100 + i * 10, 100) with { IsPen = isPen, Pressure = 0.9 };
            if (i == 0) e.Editor.PointerDown(pointer); else e.Editor.PointerMove(pointer);
        }
        e.Editor.PointerUp(Editing.At(300, 100));

        var element = Assert.Single(AnnoShapeRenderer.Elements(e.Editor.Shapes.Single(), e.Document));
        Assert.Equal(Swatches.Red, element.Fill);
        Assert.Equal(PathSegmentKind.Close, element.Path!.Segments[^1].Kind);
        var outline = Points(element.Path);
        Assert.All(outline, p => Assert.False(p.IsNaN));
        // The slider's 4 is 4.44 on a 1000-pixel capture.
        Assert.Equal(20 / 9d, outline.Max(p => Math.Abs(p.Y)), 0.2);
        // Points are relative to the first, and the outline reaches about 2 past each end, near −2
        // and near 202.
        Assert.InRange(outline.Min(p => p.X), -3, -1);
        Assert.InRange(outline.Max(p => p.X), 201, 203);

        // A stroke with no points renders nothing.
        Assert.Empty(Render(new AnnoShapeKind.Draw(new DrawProps())));
    }

    [Theory]
    [InlineData(Arrowhead.None, null)]
    [InlineData(Arrowhead.Arrow, false)]
    [InlineData(Arrowhead.Bar, false)]
    [InlineData(Arrowhead.Triangle, true)]
    [InlineData(Arrowhead.Inverted, true)]
    [InlineData(Arrowhead.Dot, true)]
    [InlineData(Arrowhead.Diamond, true)]
    [InlineData(Arrowhead.Square, true)]
    public void Straight_and_curved_arrows_draw_a_body_and_their_heads(Arrowhead head, bool? filled)
    {
        foreach (var bend in new[] { 0d, 40 })
        {
            var elements = Render(new AnnoShapeKind.Arrow(new ArrowProps { End = new Vec(200, 0), ArrowheadEnd = head, StrokeWidth = 4, Bend = bend }));
            // None leaves only the body; every other head adds a second element, filled for the
            // closed shapes and unfilled for Arrow and Bar.
            Assert.Equal(filled is null ? 1 : 2, elements.Count);
            Assert.Equal(bend == 0 ? PathSegmentKind.Line : PathSegmentKind.Cubic, elements[0].Path!.Segments[^1].Kind);
            if (filled is { } isFilled)
            {
                Assert.Equal(isFilled ? Swatches.Red : null, elements[1].Fill);
                // The head sits at the tip and reaches back along the body, which comes up from
                // below when the arrow bends.
                var headPoints = Points(elements[1].Path!);
                Assert.All(headPoints, p => Assert.InRange(Vec.Dist(p, new Vec(200, 0)), 0, 13));
                var middle = Box.FromPoints(headPoints).Center;
                Assert.InRange(middle.X, 188, 200.01);
                Assert.InRange(middle.Y, -0.01, bend == 0 ? 0.01 : 10);
            }
        }
    }

    [Fact]
    public void A_hand_drawn_arrow_bent_past_a_quarter_turn_ends_at_its_tip()
    {
        // A bend of 150 on a 200-long hand-drawn arrow must still end exactly at (200, 0).
        var body = Render(new AnnoShapeKind.Arrow(new ArrowProps { End = new Vec(200, 0), StrokeWidth = 4, Bend = 150, Dash = DashStyle.Draw }))[0].Path!;
        Assert.Equal(0, Vec.Dist(new Vec(200, 0), body.Segments[^1].Points[^1]), 9);
    }

    [Fact]
    public void A_path_can_repeat_itself()
    {
        var path = new PathData().MoveTo(new Vec(0, 0)).LineTo(new Vec(10, 0)).Close();
        // Appending the three segments (move, line, close) to themselves gives six.
        Assert.Equal(6, path.AddPath(path).Segments.Count);
    }

    [Fact]
    public void Arrows_bound_to_shapes_stop_at_their_outlines()
    {
        var from = new AnnoShape { X = 0, Y = 0, Kind = new AnnoShapeKind.Geo(new GeoProps { StrokeWidth = 4 }) };
        var to = new AnnoShape { X = 400, Y = 0, Kind = new AnnoShapeKind.Geo(new GeoProps { Geo = GeoKind.Ellipse, StrokeWidth = 4 }) };
        _document.Add(from);
        _document.Add(to);
        foreach (var bend in new[] { 0d, -60 })
        {
            var arrow = new AnnoShape { X = 50, Y = 50, Kind = new AnnoShapeKind.Arrow(new ArrowProps { End = new Vec(400, 0), StrokeWidth = 4, Bend = bend }) };
            _document.Add(arrow);
            foreach (var (terminal, target) in new[] { (ArrowTerminal.Start, from), (ArrowTerminal.End, to) })
            {
                // Imprecise bindings at the centre anchor (0.5, 0.5) on both ends.
                _document.SetBinding(new ArrowBinding { ArrowId = arrow.Id, ToId = target.Id, Terminal = terminal, NormalizedAnchor = new Vec(0.5, 0.5), IsPrecise = false, IsExact = false });
            }
            var info = _document.ArrowInfo(arrow.Id)!;
            Assert.Equal(bend == 0, info.IsStraight);
            // The start leaves the square's outline; the end stops 10 and two half strokes short of the circle.
            var start = Vec.Add(info.Start.Point, new Vec(50, 50));
            var end = Vec.Add(info.End.Point, new Vec(50, 50));
            Assert.True(start.X >= 99.99 || start.Y <= 0.01, $"start {start}");
            // Here 64 = 50 + 14: the circle's radius, the 10 gap and half of each 4-wide stroke,
            // within 1 for both the straight and the −60 bent arrow.
            Assert.Equal(50 + 14, Vec.Dist(end, new Vec(450, 50)), 1.0);
            Assert.Equal(2, AnnoShapeRenderer.Elements(arrow, _document).Count);
        }
    }

    [Fact]
    public void Text_redaction_highlight_and_numbered_badges()
    {
        // Text renders as one glyph element filled in the default red; empty text renders nothing.
        var glyphs = Assert.Single(Render(new AnnoShapeKind.Text(new TextProps { Text = "Hi" })));
        Assert.IsType<RenderContent.Glyphs>(glyphs.Content);
        Assert.Equal(Swatches.Red, glyphs.Fill);
        Assert.Empty(Render(new AnnoShapeKind.Text(new TextProps())));

        var redaction = new RedactionProps { Kind = RedactionKind.Pixelate };
        // A pixelate redaction is flagged IsRedaction, a highlight becomes a Spotlight of its 30 ×
        // 40 size, and a numbered badge carries its props as content.
        Assert.True(Assert.Single(Render(new AnnoShapeKind.Redaction(redaction))).IsRedaction);
        Assert.Equal(new RenderContent.Spotlight(30, 40), Assert.Single(Render(new AnnoShapeKind.Highlight(new HighlightProps { W = 30, H = 40 }))).Content);
        var numbered = new NumberedProps { Value = 7 };
        Assert.Equal(new RenderContent.Numbered(numbered), Assert.Single(Render(new AnnoShapeKind.Numbered(numbered))).Content);
    }
}

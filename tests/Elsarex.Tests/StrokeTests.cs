/*
 * These tests check the Elsarex.Motor helpers against worked numbers: stroke outlines and stroke
 * points built from pen input, streamlining and short-segment skipping, thinning and tapers, the
 * reading order of boxes, and dash patterns. Each test builds its own input, so no state is shared
 * between them.
 */
using Elsarex.Motor;

namespace Elsarex.Tests;

public class StrokeTests
{
    /// <summary>
    /// Makes count points 10 apart along the x axis at y 0, all with one pressure; for example, 3
    /// gives x 0, 10 and 20, and 0 gives an empty list.
    /// </summary>
    private static List<Vec> Line(int count, double pressure = 0.5) => [.. Enumerable.Range(0, count).Select(i => new Vec(i * 10, 0, pressure))];

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(30)]
    public void Any_number_of_points_gives_an_outline_without_NaN(int count)
    {
        var options = FreehandSettings.ForDrawShape(false, true, 8, false, true);
        var outline = StrokeOutline.GetStroke(Line(count), options);
        var points = StrokeOutline.GetStrokePoints(Line(count), options);

        // Only an empty input may give an empty outline.
        Assert.Equal(count == 0, outline.Count == 0);
        Assert.All(outline, p => Assert.True(p.IsFinite));
        if (count <= 1)
        {
            // A lone point gets a second one beside it.
            Assert.Equal(count * 2, points.Count);
        }
        Assert.All(points, p => Assert.True(p.Point.IsFinite && double.IsFinite(p.RunningLength)));
        if (count > 0)
        {
            // The complete stroke ends exactly on its last point, and its caps reach half the
            // size past its ends; a lone point is a dot as wide as the size.
            Assert.Equal(count == 1 ? new Vec(1, 1) : new Vec((count - 1) * 10, 0), points[^1].Point);
            // For 30 points the line spans 290, so the box is 298 wide. A lone point spans 1 to
            // its added neighbour at (1,1), giving 9. The tolerance is 1.
            Assert.Equal(Math.Max(1, (count - 1) * 10) + 8, Box.FromPoints(outline).W, 1.0);
        }
    }

    [Fact]
    public void Streamline_eases_points_toward_the_input_and_short_starts_are_skipped()
    {
        var input = new List<Vec> { new(0, 0, 0.5), new(100, 0, 0.5), new(200, 0, 0.5) };
        var points = StrokeOutline.GetStrokePoints(input, new StrokeOptions { Streamline = 0.5, Size = 16, Last = false });
        // Half streamline moves 0.575 of the way to each input point.
        Assert.Equal([0, 57.5, 57.5 + (200 - 57.5) * 0.575], points.Select(p => p.Point.X), (a, b) => Math.Abs(a - b) < 1e-9);
        // The second point's vector is expected to point back toward the first point with unit
        // length.
        Assert.Equal(new Vec(-1, 0), points[1].Vector);
        Assert.Equal(new Vec(100, 0, 0.5), points[1].Input);

        var dense = Enumerable.Range(0, 20).Select(i => new Vec(i, 0, 0.5)).ToList();
        var kept = StrokeOutline.GetStrokePoints(dense, new StrokeOptions { Streamline = 0, Size = 10 });
        // With size 10, the points at x 1 to 9 are expected to be dropped, and those at x 10 and
        // 11 kept.
        Assert.Equal([0d, 10, 11], kept.Take(3).Select(p => p.RunningLength));
    }

    [Fact]
    public void Thinning_and_tapers_narrow_the_stroke()
    {
        var input = Line(21, pressure: 0.2);
        double Width(StrokeOptions options) => Box.FromPoints(StrokeOutline.GetStroke(input, options)).H;

        var flat = new StrokeOptions { Size = 10, Thinning = 0, Streamline = 0 };
        // With no thinning, the height matches the size to within 0.5.
        Assert.Equal(10, Width(flat), 0.5);
        // A light pen draws narrower than the size, and more so with more thinning.
        var pressed = flat with { Thinning = 0.5, SimulatePressure = false };
        Assert.True(Width(pressed) < 10);
        Assert.True(Width(pressed) > Width(pressed with { Thinning = 0.9 }));

        var tapered = StrokeOutline.GetStroke(input, flat with { Start = new StrokeOptions.StrokeEnd { Taper = 50 } });
        // A start taper keeps the outline within 2 of the axis over its first 5 units, where the
        // flat stroke reaches 5.
        Assert.InRange(tapered.Where(p => p.X < 5).Max(p => Math.Abs(p.Y)), 0, 2);
    }

    [Fact]
    public void Reading_order_goes_by_line_then_left_to_right()
    {
        var fragments = new[]
        {
            ("world", new Box(60, 2, 50, 10)),
            ("second", new Box(0, 30, 50, 10)),
            ("hello", new Box(0, 0, 50, 10)),
            ("again", new Box(0, 30, 50, 10)),
        };
        // Boxes at y 0 and y 2 count as one line, so "world" follows "hello" by x. The two
        // identical boxes keep their input order.
        Assert.Equal(["hello", "world", "second", "again"], ReadingOrder.Order(fragments, f => f.Item2).Select(f => f.Item1));
        Assert.Empty(ReadingOrder.Order(Array.Empty<Box>(), b => b));
    }

    /// <summary>
    /// Each row gives length, stroke width, style and closed, then the expected dash, gap and start
    /// offset. A zero width or a solid style expects an empty pattern with no offset.
    /// </summary>
    [Theory]
    [InlineData(100, 4, DashStyle.Dashed, false, 9, 10.8, -4)]
    [InlineData(10, 4, DashStyle.Dashed, false, 12.5, 0, -1.25)]
    [InlineData(30, 4, DashStyle.Dashed, false, 12.5, 12.5, -3.75)]
    [InlineData(100, 4, DashStyle.Dashed, true, 100 / 12d, 100 / 12d, -100 / 24d)]
    [InlineData(100, 4, DashStyle.Dotted, false, 100.04 / 2400, (100.04 - 100.04 / 200) / 11, -0.02)]
    [InlineData(100, 0, DashStyle.Dashed, false, 0, 0, 0)]
    [InlineData(100, 4, DashStyle.Solid, false, 0, 0, 0)]
    public void Dashes_divide_the_length_evenly(double length, double strokeWidth, DashStyle style, bool closed, double on, double gap, double offset)
    {
        var (pattern, start) = PerfectDash.Props(length, strokeWidth, style, closed: closed);
        // A zero dash value stands for an empty pattern; values only need to agree to within 1e-6.
        Assert.Equal(on == 0 ? [] : [on, gap], pattern, (a, b) => Math.Abs(a - b) < 1e-6);
        Assert.Equal(offset, start, 6);
    }
}

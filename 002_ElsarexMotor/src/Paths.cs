/*
 * Builds 2D vector paths as a list of typed segments, and computes even dash patterns for stroking
 * a path of known length. PathData is a fluent builder. Every drawing call appends a segment and
 * moves a shared current point. The arc and ellipse helpers break curves into cubic segments
 * through those same calls, so drawing before the first move is dropped for them too. PerfectDash
 * is separate and stateless: from a length, stroke width and style it returns an on/off pattern
 * plus a start offset, or an empty pattern when nothing fits.
 */
using System.Numerics;

namespace Elsarex.Motor;

/// <summary>
/// As filled by PathData, Points holds one point for Move and Line, control then end for Quad, two
/// controls then end for Cubic, and none for Close.
/// </summary>
public sealed record PathSegment(PathSegmentKind Kind, Vec[] Points);

/// <summary>
/// A 2D path: moveTo/lineTo/quadTo/cubicTo/close, with
/// currentPosition tracking and arc/ellipse construction.
/// </summary>
public sealed class PathData
{
    private readonly List<PathSegment> _segments = [];
    /// <summary>
    /// Null until the first MoveTo; while it is null, LineTo, QuadTo, CubicTo and Close add
    /// nothing.
    /// </summary>
    private Vec? _current;
    /// <summary>
    /// The point that Close sets the current point back to.
    /// </summary>
    private Vec _subpathStart;

    public IReadOnlyList<PathSegment> Segments => _segments;
    public bool IsEmpty => _segments.Count == 0;

    public PathData MoveTo(Vec p)
    {
        var seg = new PathSegment(PathSegmentKind.Move, [p]);
        // Consecutive moves leave a single Move segment holding the latest point.
        if (_segments.Count > 0 && _segments[^1].Kind == PathSegmentKind.Move)
            _segments[^1] = seg; // coalesce repeated moves
        else
            _segments.Add(seg);
        _current = p;
        _subpathStart = p;
        return this;
    }

    public PathData LineTo(Vec p)
    {
        if (_current is null) return this;
        _segments.Add(new PathSegment(PathSegmentKind.Line, [p]));
        _current = p;
        return this;
    }

    public PathData QuadTo(Vec control, Vec p)
    {
        if (_current is null) return this;
        _segments.Add(new PathSegment(PathSegmentKind.Quad, [control, p]));
        _current = p;
        return this;
    }

    public PathData CubicTo(Vec control1, Vec control2, Vec p)
    {
        if (_current is null) return this;
        _segments.Add(new PathSegment(PathSegmentKind.Cubic, [control1, control2, p]));
        _current = p;
        return this;
    }

    public PathData Close()
    {
        if (_current is null) return this;
        _segments.Add(new PathSegment(PathSegmentKind.Close, []));
        _current = _subpathStart;
        return this;
    }

    /// <summary>
    /// Replays the other path through the public calls, so its segments are checked against this
    /// path's current point as they are added.
    /// </summary>
    public PathData AddPath(PathData other)
    {
        // A copy is walked, so a path can append itself.
        foreach (var seg in other._segments.ToArray())
        {
            switch (seg.Kind)
            {
                case PathSegmentKind.Move: MoveTo(seg.Points[0]); break;
                case PathSegmentKind.Line: LineTo(seg.Points[0]); break;
                case PathSegmentKind.Quad: QuadTo(seg.Points[0], seg.Points[1]); break;
                case PathSegmentKind.Cubic: CubicTo(seg.Points[0], seg.Points[1], seg.Points[2]); break;
                // Close, and any kind not matched above, ends the subpath.
                default: Close(); break;
            }
        }
        return this;
    }

    /// <summary>Append an arc (line to its start when there is a current point,
    /// else a move), approximated with cubic Béziers of ≤90°.</summary>
    public PathData AddArc(Vec center, double radius, double startAngle, double endAngle, bool clockwise)
    {
        var start = new Vec(center.X + (radius * Math.Cos(startAngle)), center.Y + (radius * Math.Sin(startAngle)));
        if (_current is null) MoveTo(start); else LineTo(start);

        // Clockwise forces the sweep to zero or below and counter-clockwise to zero or above; for
        // example, clockwise from 0 to π/2 becomes −3π/2, while equal angles draw nothing past the
        // start point.
        double sweep = endAngle - startAngle;
        if (clockwise)
        {
            while (sweep > 0) sweep -= Math.Tau;
        }
        else
        {
            while (sweep < 0) sweep += Math.Tau; // canonical full-turn
        }
        // Keeps at most one full turn when the angles were more than a turn apart.
        sweep = Math.Clamp(sweep, -Math.Tau, Math.Tau);

        double a0 = startAngle, remaining = sweep;
        // Splits the sweep into steps of at most π/2, so a 3π/2 sweep gives three quarter arcs;
        // the 1e-9 tolerance stops float residue from adding a sliver segment.
        while (Math.Abs(remaining) > 1e-9)
        {
            double step = Math.Sign(remaining) * Math.Min(Math.Abs(remaining), Math.PI / 2);
            ArcSegment(center, radius, a0, a0 + step);
            a0 += step;
            remaining -= step;
        }
        return this;
    }

    /// <summary>
    /// Relies on the current point already sitting at angle a0, as left by AddArc's move or line or
    /// by the previous step.
    /// </summary>
    private void ArcSegment(Vec center, double radius, double a0, double a1)
    {
        static Vec P(Vec c, double r, double a) => new(c.X + (r * Math.Cos(a)), c.Y + (r * Math.Sin(a)));
        static Vec T(double a) => new(-Math.Sin(a), Math.Cos(a));

        // For a quarter turn tan(π/8)≈0.4142, giving k≈0.5523·radius; a negative step makes k
        // negative, pulling the controls backward along the tangents for clockwise arcs.
        double k = 4.0 / 3.0 * Math.Tan((a1 - a0) / 4.0) * radius;
        var p0 = P(center, radius, a0);
        var p3 = P(center, radius, a1);
        var t0 = T(a0);
        var t1 = T(a1);
        var c1 = new Vec(p0.X + (k * t0.X), p0.Y + (k * t0.Y));
        var c2 = new Vec(p3.X - (k * t1.X), p3.Y - (k * t1.Y));
        CubicTo(c1, c2, p3);
    }

    /// <summary>Closed ellipse (rx,ry) via four cubics; ends where it starts.</summary>
    public PathData AddEllipse(double x, double y, double width, double height)
    {
        // x and y are the bounding box's lowest-coordinate corner, so the centre is (x+rx, y+ry).
        double rx = width / 2, ry = height / 2;
        double cx = x, cx2 = x + width, cxm = x + rx, cy = y, cy2 = y + height, cym = y + ry;
        // Equals 4/3·tan(π/8), the same quarter-turn factor ArcSegment derives.
        const double k = 0.5522847498307933;
        double dx = k * rx, dy = k * ry;

        // Starts at the right-middle point and passes the y+height middle, left-middle and y
        // middle points before returning to the start.
        MoveTo(new Vec(cx2, cym));
        CubicTo(new Vec(cx2, cym + dy), new Vec(cxm + dx, cy2), new Vec(cxm, cy2));
        CubicTo(new Vec(cxm - dx, cy2), new Vec(cx, cym + dy), new Vec(cx, cym));
        CubicTo(new Vec(cx, cym - dy), new Vec(cxm - dx, cy), new Vec(cxm, cy));
        CubicTo(new Vec(cxm + dx, cy), new Vec(cx2, cym - dy), new Vec(cx2, cym));
        return Close();
    }
}

/// <summary>Pick on/off dash lengths that divide the path evenly.</summary>
public static class PerfectDash
{
    /// <returns>(line pattern = [onLen, gapLen], startOffset). Empty pattern when no valid dash fits.</returns>
    public static (double[] Pattern, double StartOffset) Props(double totalLength, double strokeWidth,
        DashStyle style, int snap = 1,
        DashTerminal start = DashTerminal.Outset, DashTerminal end = DashTerminal.Outset,
        double lengthRatio = 2.0, bool closed = false)
    {
        double scale, onLen;
        double gapLen = 0, offset = 0;

        switch (style)
        {
            case DashStyle.Dashed:
                scale = 1;
                // Dashes are strokeWidth·lengthRatio long, capped at a quarter of the length;
                // width 8 and ratio 2 on length 100 give 16.
                onLen = MathUtils.Min(strokeWidth * lengthRatio, totalLength / 4);
                break;
            case DashStyle.Dotted:
                scale = 100; // dots use a hairline dash
                // With scale 100 the pair count below becomes length/(2·strokeWidth), one dot per
                // two stroke widths.
                onLen = strokeWidth / scale;
                break;
            default:
                return ([], 0);
        }
        // Also rejects NaN and zero or negative widths.
        if (!(onLen > 0)) return ([], 0);

        // Terminal adjustments (skipped for closed paths).
        if (!closed)
        {
            // Outset adds half a dash at that end and Skip removes a whole dash; other terminals
            // change nothing, and only the start terminal moves the offset.
            switch (start)
            {
                case DashTerminal.Outset: totalLength += onLen / 2; offset += onLen / 2; break;
                case DashTerminal.Skip: totalLength -= onLen; offset -= onLen; break;
            }
            switch (end)
            {
                case DashTerminal.Outset: totalLength += onLen / 2; break;
                case DashTerminal.Skip: totalLength -= onLen; break;
            }
        }

        // Number of dash-plus-gap pairs, then rounded down to a multiple of snap.
        int n = (int)Math.Floor(totalLength / onLen / (2 * scale));
        n -= n % snap;

        if (n < 3 && style == DashStyle.Dashed)
        {
            // Guard small lines against unreadable sliver dashes.
            if (totalLength / strokeWidth < 4) { onLen = totalLength; gapLen = 0; }
            else { onLen = totalLength * (1.0 / 3); gapLen = totalLength * (1.0 / 3); }
        }
        else
        {
            if (n <= 0) return ([], 0);
            // Open dashed, length 100, width 8, Outset both ends: onLen 16, length 116, offset 8,
            // n=floor(116/32)=3, onLen≈19.33, gap=(116−58)/2=29.
            onLen = totalLength / n / (2 * scale);
            if (closed)
            {
                offset = onLen / 2; // continuity at the seam
                // For dashed this makes each gap equal a dash, giving n gaps for n dashes around
                // the loop.
                gapLen = (totalLength - (n * onLen)) / n;
            }
            else
            {
                // Open paths have one gap fewer than dashes; Max keeps n = 1 from dividing by
                // zero.
                gapLen = (totalLength - (n * onLen)) / Math.Max(1, n - 1);
            }
        }

        if (!double.IsFinite(onLen) || !double.IsFinite(gapLen) || !(onLen > 0))
            return ([], 0);

        // The offset is returned negated, for example −8 for an Outset start with a 16-unit dash.
        return ([onLen, MathUtils.Max(0, gapLen)], -offset);
    }
}

/*
 * Computes arrowhead outlines for either terminal of an arrow. PathFor reads the terminal's
 * arrowhead style, calls ArrowPoints for the tip and an inner point set back along the body, and
 * passes both to one shape builder. The flag it returns tells whether the path should be filled.
 * Every head scales from the tip-to-inner segment, whose length is a fifth of the body length
 * clamped between one and three stroke widths.
 */
using System.Diagnostics.CodeAnalysis;

namespace Elsarex.Motor;

public static class Arrowheads {

	// Geometry //

	public readonly record struct Points(Vec Point, Vec Int);

	public static Arrowheads.Points ArrowPoints(ArrowInfo info, ArrowTerminal side, double strokeWidth) {
		var point = side == ArrowTerminal.End ? info.End.Point : info.Start.Point;

		switch (info.Body) {
			case ArrowBody.Straight(var sa, var sb): {
				var oppositePoint = side == ArrowTerminal.End ? info.Start : info.End;
				// With stroke width 2, a body 100 long gives 20, clamped to 6. A body 5 long gives
				// 1, raised to 2.
				var dist = MathUtils.Clamp(
					Vec.Dist(oppositePoint.Point, point) / 5,
					strokeWidth,
					strokeWidth * 3
				);
				var adjusted = Vec.Nudge(point, oppositePoint.Point, dist);

				// If the nudge yields NaN, the inner point becomes the tip itself.
				if (adjusted.IsNaN) {
					adjusted = point;
				}

				return new Arrowheads.Points(point, adjusted);
			}
			case ArrowBody.Arc(var arc): {
				var dist = MathUtils.Clamp(
					Math.Abs(arc.Length) / 5,
					strokeWidth,
					strokeWidth * 3
				);

				// Displaced point for arcs
				if (info.HandleArc is not { } handleArc) {
					// Without a handle arc, both points are the tip, so every head collapses to
					// it.
					return new Arrowheads.Points(point, point);
				}

				// The inner point is where a circle of radius dist around the tip crosses the
				// handle arc's circle. For a given sweep flag, start and end pick opposite
				// intersections.
				var intersections = Intersect.CircleCircle(point, dist, handleArc.Center, handleArc.Radius);
				var adjusted = (side == ArrowTerminal.End ? handleArc.SweepFlag != 0 : handleArc.SweepFlag == 0)
					? intersections[0]
					: intersections[1];

				if (adjusted.IsNaN) {
					adjusted = point;
				}

				return new Arrowheads.Points(point, adjusted);
			}
		}

		// Reached only for a body that is neither Straight nor Arc.
		throw new InvalidOperationException("Unknown arrow body");
	}

	// Paths //

	public static (PathBuilder Path, bool Fill)? PathFor(
		ArrowInfo info,
		ArrowTerminal side,
		double strokeWidth
	) {
		var arrowhead = side == ArrowTerminal.End ? info.End.Arrowhead : info.Start.Arrowhead;
		if (arrowhead == Arrowhead.None) {
			return null;
		}

		var points = ArrowPoints(info, side, strokeWidth);
		// The open arrow and the bar are stroked only, and unlisted styles get no path.
		return arrowhead switch {
			Arrowhead.Arrow => (OpenArrow(points), false),
			Arrowhead.Triangle => (Triangle(points), true),
			Arrowhead.Inverted => (InvertedTriangle(points), true),
			Arrowhead.Dot => (Dot(points), true),
			Arrowhead.Diamond => (Diamond(points), true),
			Arrowhead.Square => (Square(points), true),
			Arrowhead.Bar => (Bar(points), false),
			_ => null
		};
	}

	private static PathBuilder OpenArrow(Points p) {
		// Rotating the inner point ±30° about the tip gives the two barbs. The path runs barb,
		// tip, barb and stays open.
		var left = Vec.RotWith(p.Int, p.Point, Math.PI / 6);
		var right = Vec.RotWith(p.Int, p.Point, -Math.PI / 6);
		return new PathBuilder()
			.Move(left)
			.Line(p.Point)
			.Line(right);
	}

	private static PathBuilder Triangle(Points p) {
		// Uses the same barbs as the open arrow, but the path closes through the tip to form a
		// filled head.
		var left = Vec.RotWith(p.Int, p.Point, Math.PI / 6);
		var right = Vec.RotWith(p.Int, p.Point, -Math.PI / 6);
		return new PathBuilder()
			.Move(left)
			.Line(right)
			.Line(p.Point)
			.Close();
	}

	private static PathBuilder InvertedTriangle(Points p) {
		// h is half the tip-to-inner vector, turned 90° to make the base. With tip (0,0) and inner
		// (10,0), the base corners are (0,±5) and the apex is (10,0).
		var h = Vec.Div(Vec.Sub(p.Int, p.Point), 2);
		var left = Vec.Add(p.Point, Vec.Rot(h, Math.PI / 2));
		var right = Vec.Sub(p.Point, Vec.Rot(h, Math.PI / 2));
		return new PathBuilder()
			.Move(left)
			.Line(p.Int)
			.Line(right)
			.Close();
	}

	private static PathBuilder Dot(Points p) {
		// The centre sits 45% of the way to the inner point, and the radius reaches the tip. An
		// inner point 10 away gives radius 4.5, so the dot spans 0 to 9 from the tip. Two half
		// arcs across the horizontal diameter close the circle.
		var ghostInt = Vec.Lrp(p.Point, p.Int, 0.45);
		var dist = Vec.Dist(ghostInt, p.Point);
		return new PathBuilder()
			.Move(new Vec(ghostInt.X - dist, ghostInt.Y))
			.CircularArc(dist, true, false, new Vec(ghostInt.X + dist, ghostInt.Y))
			.CircularArc(dist, true, false, new Vec(ghostInt.X - dist, ghostInt.Y));
	}

	private static PathBuilder Diamond(Points p) {
		var ghostInt = Vec.Lrp(p.Point, p.Int, 0.75);
		var left = Vec.RotWith(ghostInt, p.Point, Math.PI / 4);
		var right = Vec.RotWith(ghostInt, p.Point, -Math.PI / 4);
		var back = Vec.Lrp(left, right, 0.5);
		// Mirrors the tip through the midpoint of the side corners. With tip (0,0) and inner
		// (8,0), the ghost point is (6,0), the side corners are about (4.24,±4.24), and back is
		// about (8.49,0).
		back = Vec.Add(back, Vec.Sub(back, p.Point));
		return new PathBuilder()
			.Move(back)
			.Line(right)
			.Line(p.Point)
			.Line(left)
			.Close();
	}

	private static PathBuilder Square(Points p) {
		// The square's width is twice |h|, which equals its length. With tip (0,0) and inner
		// (10,0), the corners are (0,±4.25) and (8.5,±4.25), an 8.5 by 8.5 square.
		var ghostInt = Vec.Lrp(p.Point, p.Int, 0.85);

		// Get fat perpendicular vertices via offset vector
		var h = Vec.Div(Vec.Sub(ghostInt, p.Point), 2);
		var perCapLeft = Vec.Add(p.Point, Vec.Rot(h, Math.PI / 2));
		var perCapRight = Vec.Sub(p.Point, Vec.Rot(h, Math.PI / 2));
		var perCapLeftLeg = Vec.Add(ghostInt, Vec.Rot(h, Math.PI / 2));
		var perCapRightLeg = Vec.Sub(ghostInt, Vec.Rot(h, Math.PI / 2));
		return new PathBuilder()
			.Move(perCapLeft)
			.Line(perCapLeftLeg)
			.Line(perCapRightLeg)
			.Line(perCapRight)
			.Close();
	}

	private static PathBuilder Bar(Points p) {
		// Get fat perpendicular vertices via offset vector
		var h = Vec.Div(Vec.Sub(p.Int, p.Point), 2);
		var perCapLeft = Vec.Add(p.Point, Vec.Rot(h, Math.PI / 2));
		var perCapRight = Vec.Sub(p.Point, Vec.Rot(h, Math.PI / 2));
		return new PathBuilder()
			.Move(perCapLeft)
			.Line(perCapRight);
	}
}

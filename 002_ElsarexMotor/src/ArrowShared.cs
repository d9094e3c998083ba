/*
 * Helpers for arrows bound to other shapes. They find a terminal's bound shape, place each bound
 * terminal in the arrow's own coordinate space, classify how the two bound shapes relate, and
 * derive arc parameters from three points. TerminalsInArrowSpace calls BoundShapeRelationship
 * first. Its result decides whether a terminal aims at its stored anchor or at the centre of the
 * target's bounds.
 */
namespace Elsarex.Motor;

public static class ArrowShared {
	/// <summary>
	/// Holds the bound target's shape, page transform and geometry. DidIntersect is the only
	/// settable member, and it starts false.
	/// </summary>
	public sealed class BoundShapeInfo(AnnoShape shape, Mat transform, Geometry2d geometry, bool isExact) {
		public AnnoShape Shape { get; } = shape;
		public Mat Transform { get; } = transform;
		public Geometry2d Geometry { get; } = geometry;
		public bool DidIntersect { get; set; }
		public bool IsClosed { get; } = geometry.IsClosed;
		public bool IsExact { get; } = isExact;
	}

	/// <summary>
	/// TerminalsInArrowSpace reads these values as follows: DoubleBound makes both terminals use
	/// their anchors, StartContainsEnd makes only the start use its anchor, EndContainsStart makes
	/// only the end use its anchor, and Safe makes neither.
	/// </summary>
	public enum Relationship {
		Safe,
		DoubleBound,
		StartContainsEnd,
		EndContainsStart
	}

	public static bool IsArrowStraight(ArrowProps props) {
		// A bend below MinArrowBend in either direction counts as straight.
		return Math.Abs(props.Bend) < ArrowConstants.MinArrowBend;
	}

	/// <summary>
	/// Returns null when the chosen terminal has no binding or when its target id no longer
	/// resolves to a shape.
	/// </summary>
	public static BoundShapeInfo? GetBoundShapeInfo(AnnoDocument document, AnnoShape arrow, ArrowTerminal terminal) {
		var bindings = document.ArrowBindings(arrow.Id);
		var binding = terminal == ArrowTerminal.Start ? bindings.Start : bindings.End;
		if (binding == null) {
			return null;
		}

		var target = document.Shape(binding.ToId);
		if (target == null) {
			return null;
		}

		return new BoundShapeInfo(target, target.PageTransform, document.Geometry(target), binding.IsExact);
	}

	/// <summary>
	/// Keeps the anchor strictly inside the bounds, so (1.2, -0.5) becomes (0.999, 0.001).
	/// </summary>
	private static Vec ClampNormalizedAnchor(Vec anchor) {
		return new Vec(
			MathUtils.Clamp(anchor.X, 0.001, 0.999),
			MathUtils.Clamp(anchor.Y, 0.001, 0.999)
		);
	}

	public static Vec TerminalInArrowSpace(
		AnnoDocument document,
		Mat arrowPageTransform,
		ArrowBinding binding,
		bool forcePrecise
	) {
		var target = document.Shape(binding.ToId);
		if (target == null) {
			// A missing target puts the terminal at the arrow-space origin.
			return new Vec(0, 0);
		}

		var bounds = document.Geometry(target).Bounds;
		// A binding that is not precise and not forced ignores its stored anchor and aims at the
		// bounds centre.
		var normalized = binding.IsPrecise || forcePrecise
			? ClampNormalizedAnchor(binding.NormalizedAnchor)
			: new Vec(0.5, 0.5);
		// Bounds at (10,20) sized 100x50 with anchor (0.5,0.5) give local (60,45). That point goes
		// to page space through the target's transform, then back into arrow space through the
		// inverse of the arrow's transform.
		var local = Vec.Add(bounds.Point, Vec.MulV(normalized, new Vec(bounds.W, bounds.H)));
		var page = target.PageTransform.ApplyToPoint(local);
		return arrowPageTransform.Inverse.ApplyToPoint(page);
	}

	public static (Vec Start, Vec End) TerminalsInArrowSpace(AnnoDocument document, AnnoShape arrow, ArrowBindings bindings) {
		// An arrow without ArrowProps gets both terminals at the origin. An unbound terminal keeps
		// the point stored in props.
		if (arrow.ArrowProps is not { } props) {
			return (new Vec(0, 0), new Vec(0, 0));
		}

		var pageTransform = arrow.PageTransform;
		var relationship = BoundShapeRelationship(document, bindings.Start?.ToId, bindings.End?.ToId);
		var start = bindings.Start is { } sd
			? TerminalInArrowSpace(
				document,
				pageTransform,
				sd,
				relationship is Relationship.StartContainsEnd or Relationship.DoubleBound
			)
			: props.Start;
		var end = bindings.End is { } ed
			? TerminalInArrowSpace(
				document,
				pageTransform,
				ed,
				relationship is Relationship.DoubleBound or Relationship.EndContainsStart
			)
			: props.End;

		return (start, end);
	}

	public static Relationship BoundShapeRelationship(
		AnnoDocument document,
		AnnoShapeId? startShapeId,
		AnnoShapeId? endShapeId
	) {
		// If either end is unbound the result is Safe. The same shape at both ends is DoubleBound,
		// and this is decided before any bounds are read.
		if (startShapeId is not { } start || endShapeId is not { } end) {
			return Relationship.Safe;
		}

		if (start == end) {
			return Relationship.DoubleBound;
		}

		// A shape without page bounds also yields Safe. The start-contains-end test runs first, so
		// it wins whenever both containment tests would pass.
		if (document.PageBounds(start) is not { } startBounds ||
		    document.PageBounds(end) is not { } endBounds) {
			return Relationship.Safe;
		}

		if (startBounds.Contains(endBounds)) {
			return Relationship.StartContainsEnd;
		}

		if (endBounds.Contains(startBounds)) {
			return Relationship.EndContainsStart;
		}

		return Relationship.Safe;
	}

	public static ArcInfo GetArcInfo(Vec a, Vec b, Vec c) {
		// When no circle centre comes back, the midpoint of a and b stands in as the centre.
		var center = MathUtils.CenterOfCircleFromThreePoints(a, b, c) ?? Vec.Med(a, b);
		var radius = Vec.Dist(center, a);
		var clockwise = Vec.Clockwise(a, c, b);

		// cosine side length formula
		// A = start, B = mid, C = end
		// Measuring the side length (theta) AC
		// Side lengths relative to each point, e.g. AB = distance between point a and b)
		var abSide = Math.Sqrt((a.Y - b.Y) * (a.Y - b.Y) + (a.X - b.X) * (a.X - b.X));
		var bcSide = Math.Sqrt((b.Y - c.Y) * (b.Y - c.Y) + (b.X - c.X) * (b.X - c.X));
		var acSide = Math.Sqrt((c.Y - a.Y) * (c.Y - a.Y) + (c.X - a.X) * (c.X - a.X));

		// The law of cosines gives the angle at c between the sides to a and b, and this is
		// doubled. For example, a=(1,0), b=(0,1), c=(-1,0) give centre (0,0) and radius 1. The
		// sides are ab=√2, bc=√2 and ac=2, so the cosine is 0.7071, the doubled angle is π/2,
		// largeArcFlag is 1, |size| is 3π/2 and |length| is 3π/2.
		double angle = Math.Acos((bcSide * bcSide + acSide * acSide - abSide * abSide) / (2 * bcSide * acSide)) * 2;
		var largeArcFlag = Math.PI > angle ? 1 : 0;
		// Size and length are negative when the points are not clockwise.
		var size = ((Math.PI * 2) - angle) * (clockwise ? 1 : -1);
		var length = size * radius;
		return new ArcInfo(
			center,
			radius,
			size,
			length,
			largeArcFlag,
			clockwise ? 1 : 0
		);
	}
}

/// <summary>
/// Either terminal may be null, meaning that end is unbound.
/// </summary>
public readonly record struct ArrowBindings(ArrowBinding? Start, ArrowBinding? End);

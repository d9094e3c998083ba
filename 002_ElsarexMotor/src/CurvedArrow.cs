/*
 * Computes a bent arrow as a circular arc. Info offsets a control point from the chord midpoint by
 * the bend and fits a circle through both terminals and that point. ClipTerminal then pulls each
 * loosely bound end onto its bound shape's outline along that circle. Ends with arrowheads are
 * inset by stroke widths, and the ends are adjusted again when they crowd together or both bind to
 * related shapes. PlaceCenterHandle re-centres the control point on the final arc, and arcs with
 * no usable circle fall back to StraightArrow.
 */
using System;
using System.Linq;

namespace Elsarex.Motor;

public static class CurvedArrow
{
	public static ArrowInfo Info(AnnoDocument document, AnnoShape shape, ArrowBindings bindings)
	{
		var arrowProps = shape.ArrowProps;

		if (arrowProps is null)
		{
			return StraightArrow.Degenerate(bindings, new Vec(0, 0, 1), Arrowhead.None, Arrowhead.None);
		}

		double bend = arrowProps.Bend;

		if (Math.Abs(bend) > Math.Abs(arrowProps.Bend * ArrowConstants.WayTooBigArrowBendFactor))
		{
			return StraightArrow.Info(document, shape, bindings);
		}

		var (A, B) = ArrowShared.TerminalsInArrowSpace(document, shape, bindings);

		Vec P = Vec.Med(A, B);
		Vec U = Vec.Sub(B, A);
		Vec uni = U.Len != 0 ? U.Uni : U;

		Vec C = Vec.Add(P, Vec.Mul(uni.Per, -bend));

		double strokeWidth = arrowProps.StrokeWidth;

		var startInfo = ArrowShared.GetBoundShapeInfo(document, shape, ArrowTerminal.Start);
		var endInfo = ArrowShared.GetBoundShapeInfo(document, shape, ArrowTerminal.End);

		// Coincident terminals cannot define an arc, so a straight body is returned while C still
		// carries the bend handle.
		if (Vec.ApproxEquals(A, B))
		{
			return new ArrowInfo(bindings, new ArrowPoint(A, A, arrowProps.ArrowheadStart), new ArrowPoint(B, B, arrowProps.ArrowheadEnd), C,
				new ArrowBody.Straight(A, B), null, false);
		}

		bool isClockwise = bend < 0;
		// The sign of bend fixes the travel direction, and every angular distance below is
		// measured with distFn so spans stay on the bent side.
		System.Func<double, double, double> distFn = isClockwise ? MathUtils.ClockwiseAngleDist : MathUtils.CounterClockwiseAngleDist;

		var originalArc = ArrowShared.GetArcInfo(A, B, C);
		double originalAngleA = Vec.Angle(originalArc.Center, A);
		double originalAngleB = Vec.Angle(originalArc.Center, B);
		double originalArcLength = distFn(originalAngleA, originalAngleB);

		if (originalArc.Length == 0 || originalArc.Size == 0 || !MathUtils.IsSafeFloat(originalArc.Length) || !MathUtils.IsSafeFloat(originalArc.Size))
		{
			return StraightArrow.Info(document, shape, bindings);
		}

		Vec maybeA = A;
		Vec maybeB = B;
		Vec maybeC = C;

		Mat arrowPageXform = shape.PageTransform;

		double insetA = 0, insetB = 0;
		double safety = ArrowConstants.BoundArrowOffset;

		// Only ends bound without an exact point are clipped. The start aims at a quarter of its
		// span and the end at three quarters, which matters only for closed outlines.
		if (startInfo is { IsExact: false } si)
		{
			var hit = ClipTerminal(si, arrowPageXform, maybeA, maybeB, originalArc.Center, originalArc.Radius, distFn, 0.25);

			if (hit is { } pt)
			{
				// The hit is in the bound shape's local space, so it goes through page space into
				// this arrow's space; DidIntersect is read again when both ends are bound.
				maybeA = document.PointInShapeSpace(shape, si.Transform.ApplyToPoint(pt));
				si.DidIntersect = true;

				if (arrowProps.ArrowheadStart != Arrowhead.None)
				{
					// Insets apply only when an arrowhead is drawn. For example, stroke 2 on a
					// shape with stroke 4 gives halfStrokes 3, so the inset is BoundArrowOffset +
					// 3 and safety grows by 3.
					double halfStrokes = strokeWidth / 2 + si.Shape.StrokeWidth / 2;
					insetA = ArrowConstants.BoundArrowOffset + halfStrokes;
					safety += halfStrokes;
				}
			}
		}

		if (endInfo is { IsExact: false } ei)
		{
			// The end's span is measured from the already clipped start, so its target fraction
			// counts along the trimmed arc.
			var hit = ClipTerminal(ei, arrowPageXform, maybeB, maybeA, originalArc.Center, originalArc.Radius, distFn, 0.75,
				measureFromStart: true, startPoint: maybeA);

			if (hit is { } pt)
			{
				maybeB = document.PointInShapeSpace(shape, ei.Transform.ApplyToPoint(pt));
				ei.DidIntersect = true;

				if (arrowProps.ArrowheadEnd != Arrowhead.None)
				{
					double halfStrokes = strokeWidth / 2 + ei.Shape.StrokeWidth / 2;
					insetB = ArrowConstants.BoundArrowOffset + halfStrokes;
					safety += halfStrokes;
				}
			}
		}

		double angA = Vec.Angle(originalArc.Center, maybeA);
		double angB = Vec.Angle(originalArc.Center, maybeB);
		double arcLength = distFn(angA, angB);
		double radLength = arcLength * originalArc.Radius;

		Vec insetPointA = maybeA;
		Vec insetPointB = maybeB;

		if (insetA != 0)
		{
			// This is a trial position. An angle offset of arcLength*insetA/radLength equals
			// insetA/radius, so insetA=13 on radius 100 moves 0.13 rad toward the other end.
			insetPointA = Vec.Add(originalArc.Center,
				Vec.Mul(Vec.FromAngle(angA + arcLength * (insetA / radLength * (isClockwise ? 1 : -1)), 1),
					originalArc.Radius));
		}

		if (insetB != 0)
		{
			insetPointB = Vec.Add(originalArc.Center,
				Vec.Mul(Vec.FromAngle(angB + arcLength * (insetB / radLength * (isClockwise ? -1 : 1)), 1),
					originalArc.Radius));
		}

		// When Vec.DistMin holds for the trial points and safety, the insets are negated so the
		// ends move outward instead. Each is scaled by 1.5 when both are inset and by 2 when only
		// one is.
		if (Vec.DistMin(insetPointA, insetPointB, safety))
		{
			if (insetA != 0 && insetB != 0)
			{
				insetA *= -1.5;
				insetB *= -1.5;
			}
			else if (insetA != 0)
			{
				insetA *= -2;
			}
			else if (insetB != 0)
			{
				insetB *= -2;
			}

			// outA and outB limit how far back an end may go: the distance travelled from the
			// original terminal, less 0.1. If insetA is 10, it becomes -15; with 8 units
			// travelled, outA is -7.9 and wins.
			double outA = 0.1 - distFn(originalAngleA, angA) * originalArc.Radius;
			double outB = 0.1 - distFn(angB, originalAngleB) * originalArc.Radius;

			insetA = MathUtils.Max(insetA, outA);
			insetB = MathUtils.Max(insetB, outB);
		}

		if (insetA != 0)
		{
			maybeA = Vec.Add(originalArc.Center,
				Vec.Mul(Vec.FromAngle(angA + arcLength * (insetA / radLength * (isClockwise ? 1 : -1)), 1),
					originalArc.Radius));
		}

		if (insetB != 0)
		{
			maybeB = Vec.Add(originalArc.Center,
				Vec.Mul(Vec.FromAngle(angB + arcLength * (insetB / radLength * (isClockwise ? -1 : 1)), 1),
					originalArc.Radius));
		}

		if (startInfo is { IsExact: false } startBound)
		{
			if (endInfo is { IsExact: false } endBound)
			{
				angA = Vec.Angle(originalArc.Center, maybeA);
				angB = Vec.Angle(originalArc.Center, maybeB);
				arcLength = distFn(angA, angB);
				radLength = arcLength * originalArc.Radius;

				ArrowShared.Relationship rel = ArrowShared.BoundShapeRelationship(
					document, startBound.Shape.Id, endBound.Shape.Id);

				// Double-bound arrows whose arc is shorter than 30 units revert to the unclipped
				// terminals and control point. Otherwise, only the Safe relationship adjusts the
				// ends.
				if (!(rel == ArrowShared.Relationship.DoubleBound && radLength < 30))
				{
					if (rel == ArrowShared.Relationship.Safe)
					{
						if (!startBound.DidIntersect)
						{
							maybeA = A;
						}

						// If the end missed its shape or lies before the start along the arc, it
						// is placed just past the start. A radLength of 200 gives a step of 10/200
						// = 0.05 of the arc, capped at 0.9.
						if (!endBound.DidIntersect || distFn(originalAngleA, angA) > distFn(originalAngleA, angB))
						{
							double moveAmount = MathUtils.Min(0.9, 10 / radLength) * (isClockwise ? 1 : -1);
							maybeB = Vec.Add(originalArc.Center,
								Vec.Mul(Vec.FromAngle(angA + arcLength * moveAmount, 1), originalArc.Radius));
						}
					}
				}
				else
				{
					maybeA = A;
					maybeB = B;
					maybeC = C;
				}
			}
		}

		PlaceCenterHandle(
			radius: originalArc.Radius,
			center: originalArc.Center,
			tempA: ref maybeA, tempB: ref maybeB, tempC: ref maybeC,
			originalArcLength: originalArcLength,
			isClockwise: isClockwise
		);

		// Collapsed ends are spread one unit diagonally around C, so GetArcInfo still gets three
		// distinct points.
		if (Vec.ApproxEquals(maybeA, maybeB))
		{
			maybeA = Vec.AddXY(maybeC, 1, 1);
			maybeB = Vec.SubXY(maybeC, 1, 1);
		}

		var arc = ArrowShared.GetArcInfo(maybeA, maybeB, maybeC);

		return new ArrowInfo(bindings,
			new ArrowPoint(A, maybeA, arrowProps.ArrowheadStart),
			new ArrowPoint(B, maybeB, arrowProps.ArrowheadEnd),
			maybeC, new ArrowBody.Arc(arc), originalArc,
			arc.Length != 0 && arc.Center.IsFinite);
	}

	/// <summary>
	/// Works in the bound shape's local space. The outline is cut by the circle, and only hits
	/// within the span from fromPt to toPt in distFn's direction count. Closed outlines take the
	/// hit nearest targetFraction of the span, and open ones take the first hit along it. With no
	/// hit, a closed outline gives its nearest point if it passes DistMin with 1, and otherwise
	/// null. An open outline returns thisEnd.
	/// </summary>
	private static Vec? ClipTerminal(ArrowShared.BoundShapeInfo info,
		Mat arrowPageTransform,
		Vec thisEnd, Vec otherEnd,
		Vec arcCenter, double radius,
		System.Func<double, double, double> distFn,
		double targetFraction,
		bool measureFromStart = false, Vec? startPoint = null)
	{
		var inv = info.Transform.Inverse;

		Vec thisEndLocal = inv.ApplyToPoint(arrowPageTransform.ApplyToPoint(thisEnd));
		Vec otherEndLocal = inv.ApplyToPoint(arrowPageTransform.ApplyToPoint(otherEnd));
		Vec centerInLocal = inv.ApplyToPoint(arrowPageTransform.ApplyToPoint(arcCenter));

		Vec fromPt = measureFromStart
			? inv.ApplyToPoint(arrowPageTransform.ApplyToPoint(startPoint ?? otherEnd))
			: thisEndLocal;
		Vec toPt = measureFromStart
			? thisEndLocal
			: otherEndLocal;

		var geometryHits = info.Geometry.IntersectCircle(centerInLocal, radius);
		Vec? result = null;

		if (geometryHits.Count > 0)
		{
			var fromAng = centerInLocal.Angle(fromPt);
			var toAng = centerInLocal.Angle(toPt);
			var dAB = distFn(fromAng, toAng);

			var hitsInSpan = geometryHits
				.Where(i => distFn(fromAng, centerInLocal.Angle(i)) <= dAB);

			double targetDist = dAB * targetFraction;

			result = (info.IsClosed
					? hitsInSpan.OrderBy(i => Math.Abs(distFn(fromAng, centerInLocal.Angle(i)) - targetDist))
					: hitsInSpan.OrderBy(i => distFn(fromAng, centerInLocal.Angle(i))))
				.Select(i => new Vec?(i)).FirstOrDefault();
		}

		if (result is null)
		{
			if (info.IsClosed)
			{
				var closest = info.Geometry.NearestPoint(thisEndLocal);

				if (Vec.DistMin(closest, thisEndLocal, 1))
				{
					result = closest;
				}
			}
			else
			{
				result = thisEndLocal;
			}
		}

		return result;
	}

	/// <summary>
	/// Measures the arc from tempA to tempB clockwise, or its complement for counterclockwise, and
	/// sets tempC halfway along. If that arc exceeds the original span, tempC is turned half a
	/// circle about center and the ends are swapped.
	/// </summary>
	private static void PlaceCenterHandle(Vec center, double radius,
		ref Vec tempA, ref Vec tempB, ref Vec tempC,
		double originalArcLength, bool isClockwise)
	{
		double angA = Vec.Angle(center, tempA);
		double angB = Vec.Angle(center, tempB);
		double arcLength = MathUtils.ClockwiseAngleDist(angA, angB);

		if (!isClockwise)
		{
			arcLength = Math.Tau - arcLength;
		}

		tempC = Vec.Add(center, Vec.Mul(Vec.FromAngle(angA + arcLength * (0.5 * (isClockwise ? 1 : -1)), 1), radius));

		if (arcLength > originalArcLength)
		{
			tempC = Vec.RotWith(tempC, center, Math.PI);
			(tempA, tempB) = (tempB, tempA);
		}
	}
}

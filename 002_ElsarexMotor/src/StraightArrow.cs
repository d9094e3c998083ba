/*
 * Computes the geometry of a straight arrow: its original and adjusted terminals, the body
 * segment, the label midpoint and whether the result has length. Terminals are first clipped onto
 * the outlines of non-exact bound shapes. They are then moved when only one end's line crossed its
 * target, and padded back from the targets by half the stroke widths plus a fixed offset. The
 * padding is reversed when it would make the arrow too short. The clipping helper records on each
 * bound-shape info whether it intersected, and later steps read that flag.
 */
namespace Elsarex.Motor
{
    public static class StraightArrow
    {
        public static ArrowInfo Info(AnnoDocument document, AnnoShape shape, ArrowBindings bindings)
        {
            ArrowProps? props = shape.ArrowProps;
            if (props is null)
            {
                // Without arrow props, the result is degenerate info at the origin with no
                // arrowheads.
                return Degenerate(bindings, new Vec(0, 0), Arrowhead.None, Arrowhead.None);
            }

            (Vec startTerm, Vec endTerm) = ArrowShared.TerminalsInArrowSpace(document, shape, bindings);
            // The unclipped terminals are kept because the returned points carry them next to the
            // adjusted ones, and the midpoint falls back to them when the direction flips.
            Vec originalStart = startTerm;
            Vec originalEnd = endTerm;
            Vec middle = Vec.Med(startTerm, endTerm);

            // Coincident terminals skip all clipping and padding and return a zero-length body.
            if (Vec.ApproxEquals(startTerm, endTerm))
            {
                return new ArrowInfo(
                    bindings, new ArrowPoint(startTerm, startTerm, props.ArrowheadStart), new ArrowPoint(endTerm, endTerm, props.ArrowheadEnd),
                    middle, new ArrowBody.Straight(startTerm, endTerm), null, false);
            }

            // delta is the original unit direction from start to end. Later steps compare against
            // it to detect whether the adjustments reversed the arrow.
            Vec delta = Vec.Sub(endTerm, startTerm).Uni;
            Mat arrowPageTransform = shape.PageTransform;
            ArrowShared.BoundShapeInfo? startInfo = ArrowShared.GetBoundShapeInfo(document, shape, ArrowTerminal.Start);
            ArrowShared.BoundShapeInfo? endInfo = ArrowShared.GetBoundShapeInfo(document, shape, ArrowTerminal.End);

            // Each end is clipped along the line from the other end's original position, so
            // clipping the end first does not change the line used to clip the start. Both calls
            // set DidIntersect, which the next block reads.
            UpdateArrowheadPointWithBoundShape(ref endTerm, originalStart, arrowPageTransform, endInfo);
            UpdateArrowheadPointWithBoundShape(ref startTerm, originalEnd, arrowPageTransform, startInfo);

            double startTargetPadding = 0;
            double endTargetPadding = 0;
            double minLength = ArrowConstants.MinArrowLength;
            double strokeWidth = props.StrokeWidth;

            bool bothBoundsTheSame = startInfo is not null && endInfo is not null && startInfo.Shape.Id == endInfo.Shape.Id;
            // The relationship is computed only when both ends are bound; otherwise it counts as
            // Safe.
            ArrowShared.Relationship relationship = startInfo is not null && endInfo is not null
                ? ArrowShared.BoundShapeRelationship(document, startInfo.Shape.Id, endInfo.Shape.Id)
                : ArrowShared.Relationship.Safe;

            if (relationship == ArrowShared.Relationship.Safe && startInfo is not null && endInfo is not null &&
                !bothBoundsTheSame && !startInfo.IsExact && !endInfo.IsExact)
            {
                // If only the end's line hit its target and the start is bound to a closed shape,
                // the start moves 10 units past the end along delta. If the end missed a closed
                // target, the end moves 10 units behind the start. Either case leaves the body
                // pointing against delta.
                if (endInfo.DidIntersect && !startInfo.DidIntersect)
                {
                    if (startInfo.IsClosed)
                    {
                        startTerm = Vec.Add(endTerm, Vec.Mul(delta, 10));
                    }
                }
                else if (!endInfo.DidIntersect && endInfo.IsClosed)
                {
                    endTerm = Vec.Sub(startTerm, Vec.Mul(delta, 10));
                }
            }

            Vec tempDelta = Vec.Sub(endTerm, startTerm);
            Vec deltaNorm = tempDelta.Len == 0 ? tempDelta : tempDelta.Uni;
            // A clipped direction that differs from delta, including the zero vector kept above to
            // avoid normalizing, marks the arrow for display in its original direction. That flips
            // the sign of every padding step that follows.
            bool shouldDisplayInArrowDirection = !Vec.ApproxEquals(deltaNorm, delta);

            if (!bothBoundsTheSame)
            {
                // A start head is padded only when the start shape does not contain the end, the
                // head is not None and the binding is not exact. Example: stroke 2 against a
                // target stroke of 4 gives inset 1 + 2 = 3, padding BoundArrowOffset + 3, and
                // minLength grows by 3.
                if (relationship != ArrowShared.Relationship.StartContainsEnd && startInfo is not null &&
                    props.ArrowheadStart != Arrowhead.None && !startInfo.IsExact)
                {
                    double inset = strokeWidth / 2 + startInfo.Shape.StrokeWidth / 2;
                    startTargetPadding = ArrowConstants.BoundArrowOffset + inset;
                    minLength += inset;
                }

                if (relationship != ArrowShared.Relationship.EndContainsStart && endInfo is not null &&
                    props.ArrowheadEnd != Arrowhead.None && !endInfo.IsExact)
                {
                    double inset = strokeWidth / 2 + endInfo.Shape.StrokeWidth / 2;
                    endTargetPadding = ArrowConstants.BoundArrowOffset + inset;
                    minLength += inset;
                }
            }

            // These trial points only test the resulting length; the real move happens after the
            // padding signs are settled.
            Vec adjStart = Vec.Add(startTerm, Vec.Mul(deltaNorm, startTargetPadding * (shouldDisplayInArrowDirection ? -1 : 1)));
            Vec adjEnd = Vec.Sub(endTerm, Vec.Mul(deltaNorm, endTargetPadding * (shouldDisplayInArrowDirection ? -1 : 1)));
            // If padding would make the arrow shorter than minLength, padding is flipped to
            // extend outward; 1.5 times when both ends are padded.
            if (Vec.DistMin(adjStart, adjEnd, minLength))
            {
                // Example when the arrow is not flagged for reversed display and both ends are
                // padded by p: each padding becomes −1.5p, so each terminal moves 1.5p away from
                // the other instead of p toward it.
                if (startTargetPadding != 0 && endTargetPadding != 0)
                {
                    startTargetPadding *= -1.5;
                    endTargetPadding *= -1.5;
                }
                else if (startTargetPadding != 0)
                {
                    startTargetPadding *= -1;
                }
                else if (endTargetPadding != 0)
                {
                    endTargetPadding *= -1;
                }
            }

            startTerm = Vec.Add(startTerm, Vec.Mul(deltaNorm, startTargetPadding * (shouldDisplayInArrowDirection ? -1 : 1)));
            endTerm = Vec.Sub(endTerm, Vec.Mul(deltaNorm, endTargetPadding * (shouldDisplayInArrowDirection ? -1 : 1)));

            if (shouldDisplayInArrowDirection)
            {
                if (startInfo is not null && endInfo is not null)
                {
                    // When both ends are bound, the end is placed 10 units from the start opposite
                    // the clipped direction, so the body points back along the original side.
                    endTerm = Vec.Add(startTerm, Vec.Mul(deltaNorm, -10));
                }
                // The label midpoint then uses the unclipped terminals.
                middle = Vec.Med(originalStart, originalEnd);
            }
            else
            {
                middle = Vec.Med(startTerm, endTerm);
            }

            // The final flag is true only when the adjusted terminals are apart.
            double distance = Vec.Dist(startTerm, endTerm);
            return new ArrowInfo(
                bindings, new ArrowPoint(originalStart, startTerm, props.ArrowheadStart), new ArrowPoint(originalEnd, endTerm, props.ArrowheadEnd),
                middle, new ArrowBody.Straight(startTerm, endTerm), null, distance > 0);
        }

        /// <summary>
        /// Collapses every point to one location, with a zero-length body, no offsets between
        /// original and adjusted points, and a false final flag.
        /// </summary>
        public static ArrowInfo Degenerate(ArrowBindings bindings, Vec point, Arrowhead startHead, Arrowhead endHead) =>
            new(bindings, new ArrowPoint(point, point, startHead), new ArrowPoint(point, point, endHead), point,
                new ArrowBody.Straight(point, point), null, false);

        /// <summary>Pull a bound endpoint onto its target's outline.</summary>
        private static void UpdateArrowheadPointWithBoundShape(
            ref Vec point, Vec opposite, Mat arrowPageTransform, ArrowShared.BoundShapeInfo? info)
        {
            if (info is null)
            {
                return;
            }

            if (info.IsExact)
            {
                // Intersecting with the outline only matters for non-exact bindings.
                return;
            }

            // The clip line is mapped from arrow space through page space into the target shape's
            // own space, where its geometry is defined.
            Vec originalPageOpposite = arrowPageTransform.ApplyToPoint(opposite);
            Vec originalPagePoint = arrowPageTransform.ApplyToPoint(point);
            Mat targetPageTransform = info.Transform;
            Mat pageInverse = targetPageTransform.Inverse;
            Vec targetSpaceOpposite = pageInverse.ApplyToPoint(originalPageOpposite);
            Vec targetSpacePoint = pageInverse.ApplyToPoint(originalPagePoint);

            Vec? intersection = null;
            List<Vec> intersections = info.Geometry.IntersectLineSegment(targetSpaceOpposite, targetSpacePoint);
            // Of several crossings, the one nearest the opposite terminal is kept, which is the
            // first hit travelling from the other end toward this one.
            if (intersections.Count > 0)
            {
                Vec nearest = intersections[0];
                for (int i = 1; i < intersections.Count; i++)
                {
                    if (Vec.Dist2(intersections[i], targetSpaceOpposite) < Vec.Dist2(nearest, targetSpaceOpposite))
                    {
                        nearest = intersections[i];
                    }
                }
                intersection = nearest;
            }

            if (intersection is null)
            {
                Vec nearest = info.Geometry.NearestPoint(targetSpacePoint);
                // With no crossing, the nearest outline point is used only when it lies within 1
                // unit of the endpoint; otherwise the endpoint is left unchanged.
                if (!Vec.DistMin(nearest, targetSpacePoint, 1))
                {
                    // Missed the target shape completely.
                    return;
                }
                intersection = nearest;
            }

            // The hit is mapped back to page space and then into arrow space, replacing the
            // endpoint. DidIntersect is set on the shared info so Info can tell which ends touched
            // their targets.
            Vec intersectionPageSpace = info.Transform.ApplyToPoint(intersection.Value);
            point = arrowPageTransform.Inverse.ApplyToPoint(intersectionPageSpace);
            info.DidIntersect = true;
        }
    }
}

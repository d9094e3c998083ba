/*
 * Combines several geometries into one that is neither filled nor closed itself. Vertices and
 * intersections are concatenated from the children, and bounds are merged. Nearest point, distance
 * and hit tests take the best child result.
 */
namespace Elsarex.Motor
{
    public sealed class Group2d(IReadOnlyList<Geometry2d> children) : Geometry2d(false, false)
    {
        public IReadOnlyList<Geometry2d> Children { get; } = children;

        protected override List<Vec> ComputeVertices() =>
            [.. Children.SelectMany(c => c.Vertices)];

        public override Vec NearestPoint(Vec point)
        {
            // The search starts from the query point at infinite distance, so an empty group
            // returns the point itself.
            Vec best = point;
            double bestD2 = double.PositiveInfinity;
            foreach (Geometry2d child in Children)
            {
                Vec np = child.NearestPoint(point);
                double d2 = Vec.Dist2(np, point);
                if (d2 < bestD2)
                {
                    best = np;
                    bestD2 = d2;
                }
            }
            return best;
        }

        public override double DistanceToPoint(Vec point, bool hitInside = false)
        {
            double d = double.PositiveInfinity;
            foreach (Geometry2d child in Children)
            {
                // hitInside is passed through, so a filled child can report a negative distance,
                // which then wins the minimum.
                d = MathUtils.Min(d, child.DistanceToPoint(point, hitInside));
            }
            return d;
        }

        public override bool HitTestPoint(Vec point, double margin = 0, bool hitInside = false) =>
            Children.Any(c => c.HitTestPoint(point, margin, hitInside));

        /// <summary>
        /// Bounds are merged from every child's bounds in one call.
        /// </summary>
        protected override Box ComputeBounds() => Box.Common(Children.Select(c => c.Bounds).ToList());

        public override List<Vec> IntersectLineSegment(Vec a, Vec b) =>
            [.. Children.SelectMany(c => c.IntersectLineSegment(a, b))];

        public override List<Vec> IntersectCircle(Vec center, double radius) =>
            [.. Children.SelectMany(c => c.IntersectCircle(center, radius))];

        public override bool OverlapsPolygon(IReadOnlyList<Vec> polygon) =>
            Children.Any(c => c.OverlapsPolygon(polygon));
    }
}

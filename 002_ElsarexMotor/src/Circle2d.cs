/*
 * Models a closed circle whose bounding box starts at the given offset, so the center sits one
 * radius right of and below that corner. Distance is negative inside when the circle is filled or
 * the caller asks to hit the inside. Hit tests otherwise treat the outline as a ring that reaches
 * margin on each side.
 */
namespace Elsarex.Motor
{
    public sealed class Circle2d : Geometry2d
    {
        private readonly double _x;
        private readonly double _y;

        public Circle2d(double radius, bool isFilled, double x = 0, double y = 0) : base(isFilled, true)
        {
            _x = x;
            _y = y;
            Radius = radius;
            // Example: radius 5 at x = 10, y = 0 gives center (15, 5) and bounds (10, 0, 10, 10).
            CircleCenter = new Vec(radius + x, radius + y);
        }

        public Vec CircleCenter { get; }
        public double Radius { get; }

        protected override Box ComputeBounds() => new(_x, _y, Radius * 2, Radius * 2);

        protected override List<Vec> ComputeVertices()
        {
            // Vertices start at angle 0 and stop before 2π, so the first point is not repeated at
            // the end.
            int n = MathUtils.GetVerticesCountForArcLength(2 * Math.PI * Radius, 20);
            List<Vec> v = new(n);
            for (int i = 0; i < n; i++)
            {
                v.Add(MathUtils.GetPointOnCircle(CircleCenter, Radius, ((double)i / n) * 2 * Math.PI));
            }
            return v;
        }

        public override Vec NearestPoint(Vec point)
        {
            double dx = point.X - CircleCenter.X, dy = point.Y - CircleCenter.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len == 0)
            {
                // The center is equally far from every outline point, so the point at angle 0 is
                // picked.
                return new Vec(CircleCenter.X + Radius, CircleCenter.Y);
            }
            double f = Radius / len;
            return new Vec(CircleCenter.X + dx * f, CircleCenter.Y + dy * f);
        }

        public override double DistanceToPoint(Vec point, bool hitInside = false)
        {
            double d = Vec.Dist(point, CircleCenter) - Radius;
            if (d < 0 && (IsFilled || hitInside))
            {
                return d;
            }
            return Math.Abs(d);
        }

        public override bool HitTestPoint(Vec point, double margin = 0, bool hitInside = false)
        {
            // Squared distances are compared against squared radii, so the inside and ring tests
            // need no square root.
            double d2 = Vec.Dist2(point, CircleCenter);
            if ((IsFilled || hitInside) && d2 <= Radius * Radius)
            {
                return true;
            }
            double outer = Radius + margin;
            if (d2 > outer * outer)
            {
                return false;
            }
            double inner = Radius - margin;
            // A margin at least as large as the radius makes the ring reach the center, so any
            // point within the outer radius hits.
            if (inner <= 0)
            {
                return true;
            }
            return d2 >= inner * inner;
        }
    }
}

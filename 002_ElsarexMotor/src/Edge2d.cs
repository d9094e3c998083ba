/*
 * Models a line segment whose deltas and squared length are computed once at construction; these
 * values drive projection, length and distance.
 */
namespace Elsarex.Motor
{
    public sealed class Edge2d(Vec start, Vec end) : Geometry2d(false, false)
    {
        private readonly double _dx = end.X - start.X;
        private readonly double _dy = end.Y - start.Y;
        private readonly double _len2 = (end.X - start.X) * (end.X - start.X) + (end.Y - start.Y) * (end.Y - start.Y);

        public Vec Start { get; } = start;
        public Vec End { get; } = end;

        protected override List<Vec> ComputeVertices() => [Start, End];

        protected override double ComputeLength() => Math.Sqrt(_len2);

        public override Vec NearestPoint(Vec point)
        {
            // A zero-length edge returns Start to avoid dividing by zero.
            if (_len2 == 0)
            {
                return Start;
            }
            // t is the point's projection onto the segment as a fraction of its length. Example:
            // start (0,0), end (10,0) and point (4,3) give t = 0.4 and nearest point (4,0).
            double t = ((point.X - Start.X) * _dx + (point.Y - Start.Y) * _dy) / _len2;
            if (t <= 0)
            {
                return Start;
            }
            if (t >= 1)
            {
                return End;
            }
            return new Vec(Start.X + _dx * t, Start.Y + _dy * t);
        }

        public override double DistanceToPoint(Vec point, bool hitInside = false) =>
            Vec.Dist(point, this.NearestPoint(point));
    }
}

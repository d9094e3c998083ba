/*
 * Models a circular arc from a center and two points on its circle, taking the radius from the
 * start point. The signed angular measure is chosen from the sweep and large-arc flags. Vertices
 * sample the arc evenly from the start angle, and the nearest point projects onto the circle after
 * clamping to the arc's ends.
 */
namespace Elsarex.Motor
{
    public sealed class Arc2d : Geometry2d
    {
        public Arc2d(Vec center, Vec start, Vec end, int sweepFlag, int largeArcFlag) : base(false, false)
        {
            ArcCenter = center;
            Start = start;
            End = end;
            AngleStart = Vec.Angle(center, start);
            AngleEnd = Vec.Angle(center, end);
            Radius = Vec.Dist(center, start);
            Measure = MathUtils.GetArcMeasure(AngleStart, AngleEnd, sweepFlag, largeArcFlag);
        }

        public Vec ArcCenter { get; }
        public double Radius { get; }
        public Vec Start { get; }
        public Vec End { get; }
        public double Measure { get; }
        public double AngleStart { get; }
        public double AngleEnd { get; }

        protected override List<Vec> ComputeVertices()
        {
            // Arc length is the absolute value of Measure times Radius. The vertex count is
            // derived from that length, and n segments need n + 1 points so that both the start
            // angle and the measured end angle are included.
            int n = MathUtils.GetVerticesCountForArcLength(Math.Abs(Measure * Radius), 20);
            List<Vec> v = new(n + 1);
            for (int i = 0; i <= n; i++)
            {
                double t = ((double)i / n) * Measure;
                v.Add(MathUtils.GetPointOnCircle(ArcCenter, Radius, AngleStart + t));
            }
            return v;
        }

        public override Vec NearestPoint(Vec point)
        {
            // t is the position of the point's angle within the arc as a fraction of it: values at
            // or below 0 snap to Start, and values at or above 1 snap to End.
            double t = MathUtils.GetPointInArcT(Measure, AngleStart, AngleEnd, ArcCenter.Angle(point));
            if (t <= 0)
            {
                return Start;
            }
            if (t >= 1)
            {
                return End;
            }
            double dx = point.X - ArcCenter.X, dy = point.Y - ArcCenter.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A point exactly at the center has no direction to project along, so Start is
            // returned.
            if (len == 0)
            {
                return Start;
            }
            // Scaling the offset from the center by Radius / len puts the result on the circle in
            // the point's direction.
            double f = Radius / len;
            return new Vec(ArcCenter.X + dx * f, ArcCenter.Y + dy * f);
        }

        protected override double ComputeLength() => Math.Abs(Measure * Radius);
    }
}

/*
 * Models a closed ellipse fitted to a width-by-height box at the origin, approximated by a polygon
 * of evenly spaced parametric samples. Nearest point and distance run over that polygon's edges,
 * which are built once on first use. Length uses a perimeter formula, and bounds use the size as
 * given.
 */
namespace Elsarex.Motor
{
    public sealed class Ellipse2d : Geometry2d
    {
        private readonly double _w;
        private readonly double _h;
        private List<Edge2d>? _edges;

        public Ellipse2d(double width, double height, bool isFilled) : base(isFilled, true)
        {
            _w = width;
            _h = height;
        }

        protected override List<Vec> ComputeVertices()
        {
            // For sampling, width and height are raised to at least 1, so a zero-size ellipse
            // still yields a polygon inside a 1 by 1 box.
            double w = MathUtils.Max(1, _w), h = MathUtils.Max(1, _h);
            double rx = w / 2, ry = h / 2;
            // hCol is ((rx − ry) / (rx + ry))², which feeds an approximate perimeter that sizes
            // the vertex count. Example: rx = ry = r gives hCol = 0 and a perimeter of π(2r) =
            // 2πr.
            double hCol = Math.Pow(rx - ry, 2) / Math.Pow(rx + ry, 2);
            int n = MathUtils.GetVerticesCountForArcLength(
                Math.PI * (rx + ry) * (1 + 3 * hCol / (10 + Math.Sqrt(4 - 3 * hCol))), 20);
            double dt = 2 * Math.PI / n;
            // Each step rotates the previous (cos, sin) pair by dt using the angle-addition
            // formulas, instead of calling Cos and Sin for every vertex.
            double c = Math.Cos(dt), s = Math.Sin(dt);
            double sinPart = 0, cosPart = 1;
            List<Vec> v = new(n);
            for (int i = 0; i < n; i++)
            {
                // Clamping keeps every point inside the 0..w by 0..h box.
                v.Add(new Vec(MathUtils.Clamp(rx + rx * cosPart, 0, w), MathUtils.Clamp(ry + ry * sinPart, 0, h)));
                double nextSin = s * cosPart + c * sinPart;
                double nextCos = c * cosPart - s * sinPart;
                sinPart = nextSin;
                cosPart = nextCos;
            }
            return v;
        }

        private List<Edge2d> Edges => _edges ??= BuildEdges();

        private List<Edge2d> BuildEdges()
        {
            IReadOnlyList<Vec> pts = Vertices;
            List<Edge2d> e = new(pts.Count);
            for (int i = 0; i < pts.Count; i++)
            {
                // The modulo wraps the last edge back to the first vertex, closing the outline.
                e.Add(new Edge2d(pts[i], pts[(i + 1) % pts.Count]));
            }
            return e;
        }

        public override Vec NearestPoint(Vec point)
        {
            Vec best = point;
            double bestD2 = double.PositiveInfinity;
            foreach (Edge2d edge in Edges)
            {
                Vec np = edge.NearestPoint(point);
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
            foreach (Edge2d edge in Edges)
            {
                d = MathUtils.Min(d, edge.DistanceToPoint(point, false));
            }
            // Points inside get the negated edge distance, either when the ellipse is filled or
            // when hitInside is set.
            if ((IsFilled || hitInside) && MathUtils.PointInPolygon(point, Vertices))
            {
                return -d;
            }
            return d;
        }

        protected override Box ComputeBounds() => new(0, 0, _w, _h);

        protected override double ComputeLength() =>
            MathUtils.PerimeterOfEllipse(MathUtils.Max(0, _w / 2), MathUtils.Max(0, _h / 2));
    }
}

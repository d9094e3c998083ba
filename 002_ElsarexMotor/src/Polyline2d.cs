/*
 * Models an open or closed chain of points. Its edges are built lazily and cached, and length,
 * distance and hit tests all run over them.
 */
namespace Elsarex.Motor
{
    public class Polyline2d(IReadOnlyList<Vec> points, bool isClosed = false, bool isFilled = false) : Geometry2d(isFilled, isClosed)
    {
        public IReadOnlyList<Vec> Points { get; } = points;

        protected override List<Vec> ComputeVertices() => [.. Points];

        /// <summary>Edges along the polyline; closed shapes include the closing edge.</summary>
        public IReadOnlyList<Edge2d> Segments
        {
            get
            {
                // Edges are built on first read and cached. Points has only a getter, so the
                // vertex list the cache came from is not replaced afterwards.
                if (_segments is { } cached)
                {
                    return cached;
                }
                List<Edge2d> edges = [];
                IReadOnlyList<Vec> pts = Vertices;
                // Fewer than two points give no edges, so length is 0 and distance stays infinite.
                if (pts.Count > 1)
                {
                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        edges.Add(new Edge2d(pts[i], pts[i + 1]));
                    }
                    if (IsClosed)
                    {
                        edges.Add(new Edge2d(pts[^1], pts[0]));
                    }
                }
                _segments = edges;
                return edges;
            }
        }
        private List<Edge2d>? _segments;

        protected override double ComputeLength()
        {
            double sum = 0;
            foreach (Edge2d seg in Segments)
            {
                sum += seg.Length;
            }
            return sum;
        }

        public override double DistanceToPoint(Vec point, bool hitInside = false)
        {
            double d = double.PositiveInfinity;
            foreach (Edge2d seg in Segments)
            {
                d = MathUtils.Min(d, seg.DistanceToPoint(point, false));
            }
            // The distance becomes negative inside only for closed shapes that are filled or
            // tested with hitInside. An open polyline always reports the unsigned distance.
            if (IsClosed && (IsFilled || hitInside) && MathUtils.PointInPolygon(point, Vertices))
            {
                return -d;
            }
            return d;
        }

        public override bool HitTestPoint(Vec point, double margin = 0, bool hitInside = false) =>
            DistanceToPoint(point, hitInside) <= margin;
    }
}

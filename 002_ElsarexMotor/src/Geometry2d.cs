namespace Elsarex.Motor
{
    /// <summary>
    /// An outline in a shape's own space. Vertices and bounds are computed once, on first use; the
    /// default queries run along the edges between the vertices, with the closing edge when closed.
    /// </summary>
    public abstract class Geometry2d(bool isFilled, bool isClosed)
    {
        private List<Vec>? _vertices;
        private Box? _bounds;

        public bool IsFilled { get; } = isFilled;
        public bool IsClosed { get; } = isClosed;

        public IReadOnlyList<Vec> Vertices => _vertices ??= ComputeVertices();

        public Box Bounds => _bounds ??= ComputeBounds();

        public double Length => ComputeLength();

        protected abstract List<Vec> ComputeVertices();

        protected virtual Box ComputeBounds() => Box.FromPoints(Vertices);

        protected virtual double ComputeLength() => VertexEdges().Sum(e => Vec.Dist(e.A, e.B));

        /// <summary>
        /// The nearest point on the vertex edges; a lone vertex is its own nearest point, and no
        /// vertices give the point back.
        /// </summary>
        public virtual Vec NearestPoint(Vec point) => Vertices.Count == 1
            ? Vertices[0]
            : VertexEdges().Select(e => Vec.NearestPointOnLineSegment(e.A, e.B, point)).DefaultIfEmpty(point).MinBy(p => Vec.Dist2(p, point));

        /// <summary>
        /// Negative inside a closed outline that is filled or hit inside.
        /// </summary>
        public virtual double DistanceToPoint(Vec point, bool hitInside = false)
        {
            double d = Vec.Dist(point, NearestPoint(point));
            return IsClosed && (IsFilled || hitInside) && MathUtils.PointInPolygon(point, Vertices) ? -d : d;
        }

        public virtual bool HitTestPoint(Vec point, double margin = 0, bool hitInside = false) =>
            DistanceToPoint(point, hitInside) <= margin;

        public virtual List<Vec> IntersectLineSegment(Vec a, Vec b) =>
            [.. VertexEdges().Select(e => Intersect.SegmentSegment(a, b, e.A, e.B)).OfType<Vec>()];

        public virtual List<Vec> IntersectCircle(Vec center, double radius) =>
            [.. VertexEdges().SelectMany(e => Intersect.SegmentCircle(e.A, e.B, center, radius))];

        /// <summary>
        /// True when the outlines cross, when this outline lies inside the polygon, or when the
        /// polygon lies inside this closed outline.
        /// </summary>
        public virtual bool OverlapsPolygon(IReadOnlyList<Vec> polygon)
        {
            if (Vertices.Count == 0 || polygon.Count == 0)
            {
                return false;
            }
            var polygonEdges = Edges(polygon, true).ToList();
            return VertexEdges().Any(e => polygonEdges.Any(p => Intersect.SegmentSegment(e.A, e.B, p.A, p.B) is not null))
                || MathUtils.PointInPolygon(Vertices[0], polygon)
                || (IsClosed && MathUtils.PointInPolygon(polygon[0], Vertices));
        }

        private IEnumerable<(Vec A, Vec B)> VertexEdges() => Edges(Vertices, IsClosed);

        /// <summary>Consecutive pairs of points, closing back to the first when closed.</summary>
        private static IEnumerable<(Vec A, Vec B)> Edges(IReadOnlyList<Vec> v, bool closed)
        {
            for (int i = 0; i < v.Count - 1; i++)
            {
                yield return (v[i], v[i + 1]);
            }
            if (closed && v.Count > 2)
            {
                yield return (v[^1], v[0]);
            }
        }
    }
}

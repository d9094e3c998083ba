using System.Runtime.InteropServices;

namespace Elsarex.Motor;

/// <summary>
/// The perfect-freehand outline generator. Renders one or more points into a list of outline
/// points (<see cref="Vec"/> with the outline polished into smoothed polygon arcs for the
/// start/end caps and turn joins).
/// </summary>
public static class StrokeOutline
{
    /// <summary>
    /// Half-turn angle used for the cap and join arcs.
    /// </summary>
    public const double FixedPi = 3.1416926535897933;

    /// <summary>
    /// Tolerance ratio: track simplification runs to this fraction of the stroke size, and cap
    /// arcs use it as their minimum chord tolerance.
    /// </summary>
    private const double TrackToleranceRatio = 0.05;

    /// <summary>Sliding-window size for the deadband collinearity check.</summary>
    private const int SimplifyWindow = 8;

    /// <summary>Minimum arc subdivisions for a single-point dot.</summary>
    private const int MinRoundedCornerSteps = 8;

    /// <summary>Arc subdivisions for interior round joins; maximum subdivisions for a dot.</summary>
    private const int MaxRoundedCornerSteps = 13;

    /// <summary>Minimum end-cap subdivisions.</summary>
    private const int MinCapSteps = 8;

    /// <summary>Maximum end-cap subdivisions.</summary>
    private const int MaxCapSteps = 29;

    /// <summary>
    /// Classifier on the dot product of consecutive segment directions. Sharp turns above this
    /// value get a single offset pair; turns at or below it get a round-join arc.
    /// </summary>
    private const double HardCornerDpr = -0.62;

    /// <summary>Sweep angle of the rounded end cap (one and a half turns of <see cref="FixedPi"/>).</summary>
    private const double CapSweep = 9.42507796076938;

    /// <summary>
    /// The left and right edge tracks of a stroke, stored as parallel coordinate arrays.
    /// </summary>
    public sealed class Tracks
    {
        /// <summary>
        /// These are BuildTracks' oversized working buffers. Only the first LeftCount or RightCount
        /// entries are meaningful.
        /// </summary>
        public double[] LeftX = Array.Empty<double>();
        public double[] LeftY = Array.Empty<double>();
        public double[] RightX = Array.Empty<double>();
        public double[] RightY = Array.Empty<double>();
        public int LeftCount;
        public int RightCount;

        /// <summary>The left track as points.</summary>
        public List<Vec> Left
        {
            get
            {
                // A fresh list is built on every read, so Outline can append caps to it without
                // touching the arrays.
                var r = new List<Vec>(LeftCount);
                for (int i = 0; i < LeftCount; i++) r.Add(new Vec(LeftX[i], LeftY[i], 1));
                return r;
            }
        }

        /// <summary>The right track as points.</summary>
        public List<Vec> Right
        {
            get
            {
                var r = new List<Vec>(RightCount);
                for (int i = 0; i < RightCount; i++) r.Add(new Vec(RightX[i], RightY[i], 1));
                return r;
            }
        }
    }

    /// <summary>
    /// Deadband collinearity check on the tracks, compacting them in place.
    /// Rejects vertices within <paramref name="tol"/> of the segment joining the window's
    /// endpoints, measured by perpendicular distance.
    /// </summary>
    private static int SimplifyTrack(double[] xs, double[] ys, int len, double tol)
    {
        // Nothing to simplify: keep the input unchanged.
        if (len <= 2 || tol <= 0) return len;

        // Compare squared distances against the squared tolerance.
        double tolSq = tol * tol;

        // The first point is always kept at slot 0.
        int j = 1;
        // k is the anchor. Each pass writes one point, the farthest one whose in-between points
        // all lie within tol of the chord from k. Writing at j never overtakes reading because j ≤
        // kNext. The last point is always kept.
        for (int k = 0; k < len - 1; k++)
        {
            int kNext = k + 1;
            // Lookahead is capped at SimplifyWindow points, so the cost per anchor stays bounded.
            int windowEnd = Math.Min(k + SimplifyWindow, len - 1);

            double aX = xs[k];
            double aY = ys[k];

            // With fewer than two points left, kNext stays at k + 1 and nothing is absorbed.
            if (k + 2 <= windowEnd)
            {
                for (int i = k + 2; i <= windowEnd; i++)
                {
                    double relX = xs[i] - aX;
                    double relY = ys[i] - aY;
                    double segLenSq = relX * relX + relY * relY; // |rel|²

                    bool allWithin = true;
                    for (int m = k + 1; m < i; m++)
                    {
                        // Projection parameter clamped to the segment.
                        double rawU = segLenSq == 0 ? 0 : ((xs[m] - aX) * relX + (ys[m] - aY) * relY) / segLenSq;
                        // Clamping measures points beyond the chord's ends to the nearest end, so
                        // a point that doubles back is not absorbed just for lying on the line.
                        double u = Math.Clamp(rawU, 0, 1);
                        double projX = aX + relX * u;
                        double projY = aY + relY * u;
                        double dx = xs[m] - projX;
                        double dy = ys[m] - projY;
                        double distSq = dx * dx + dy * dy; // |d|²
                        if (distSq > tolSq)
                        {
                            allWithin = false;
                            break;
                        }
                    }
                    // The search is greedy: the first failing chord stops it, and longer chords
                    // are not tried.
                    if (!allWithin) break;
                    kNext = i;
                }
            }
            xs[j] = xs[kNext];
            ys[j] = ys[kNext];
            j++;
            k = kNext - 1; // For-loop increment lands on kNext, skipping the absorbed middle
        }

        return j;
    }

    /// <summary>
    /// Generates the left/right track vectors for a point list.
    /// </summary>
    /// <param name="src">The track source holding positions, radii and running lengths.</param>
    /// <param name="options">Stroke options.</param>
    /// <param name="anchor">
    /// Optional anchor: when non-null and <c>src.Count &gt; 2</c>, the first point's direction is
    /// computed from the anchor instead of the first point.
    /// </param>
    public static Tracks BuildTracks(TrackSource src, StrokeOptions options, Vec? anchor = null)
    {
        var size = options.Size;
        var smoothing = options.Smoothing;
        int count = src.Count;
        var tracks = new Tracks();

        // The negated test also rejects a NaN size.
        if (count <= 0 || !(size > 0)) return tracks;

        // Each input point emits at most one round-join arc per side.
        int upper = (count * 14) + MaxRoundedCornerSteps;
        // 14 slots per point exceed the 13 arc points, leaving room in case accumulated t falls
        // just short of 1. For 10 points that is 10 × 14 + 13 = 153 slots per array.
        var leftWorkingListX = new double[upper];
        var leftWorkingListY = new double[upper];
        var rightWorkingListX = new double[upper];
        var rightWorkingListY = new double[upper];
        int leftWI = 0;
        int rightWI = 0;

        double totalLength = src.RunningLength[count - 1];
        // Example: size 16 and smoothing 0.62 give 9.92² ≈ 98.4, so a smooth-path point closer
        // than 9.92 to the last point kept on its side is dropped. With smoothing 0, only exact
        // repeats are dropped.
        double threshold = Math.Pow(size * smoothing, 2); // squared distance for the chord-dedupe gate
        // Directions point backward along the stroke, from the later point to the earlier one. The
        // unnormalised (1, 1) is used only for a single point.
        double prevPairDirX = 1;
        double prevPairDirY = 1;
        if (count > 1)
        {
            var dx = src.X[0] - src.X[1];
            var dy = src.Y[0] - src.Y[1];
            var len = Math.Sqrt(dx * dx + dy * dy);
            // For coincident points the direction stays (0, 0), so normal offsets collapse onto
            // the centreline.
            if (len == 0)
            {
                prevPairDirX = dx;
                prevPairDirY = dy;
            }
            else
            {
                prevPairDirX = dx / len;
                prevPairDirY = dy / len;
            }
        }

        // Starting prevDir equal to the first pair direction keeps point 0 from counting as a
        // heading reversal.
        double prevDirX = prevPairDirX;
        double prevDirY = prevPairDirY;

        var prevLeftLineX = src.X[0];
        var prevLeftLineY = src.Y[0];
        var prevRightLineX = prevLeftLineX;
        var prevRightLineY = prevLeftLineY;
        var leftPointX = prevLeftLineX;
        var leftPointY = prevLeftLineY;
        var rightPointX = prevRightLineX;
        var rightPointY = prevRightLineY;
        // This flag suppresses the reversal test on the point after a sharp turn, so one corner
        // does not produce two joins.
        bool wasHardCorner = false;

        for (int i = 0; i < count; i++)
        {
            var currX = src.X[i];
            var currY = src.Y[i];
            var radiusI = src.Radius[i];
            // pairDir is the direction into point i, and nextDir is the direction on to point i +
            // 1.
            var pairDirX = prevPairDirX;
            var pairDirY = prevPairDirY;
            var nextDirX = pairDirX;
            var nextDirY = pairDirY;

            // The last point keeps the previous pair direction.
            if (i < count - 1)
            {
                bool useAnchorForThisPoint = i == 0 && count > 2 && anchor.HasValue;
                double fromX = useAnchorForThisPoint ? anchor!.Value.X : currX;
                double fromY = useAnchorForThisPoint ? anchor!.Value.Y : currY;
                var dx = fromX - src.X[i + 1];
                var dy = fromY - src.Y[i + 1];
                var len = Math.Sqrt(dx * dx + dy * dy);
                if (len == 0)
                {
                    nextDirX = dx;
                    nextDirY = dy;
                }
                else
                {
                    nextDirX = dx / len;
                    nextDirY = dy / len;
                }
            }

            prevPairDirX = nextDirX;
            prevPairDirY = nextDirY;

            // prevDir changes only on the smooth path, so this compares against the last smooth
            // heading, not the last corner.
            double headingDotPair = pairDirX * prevDirX + pairDirY * prevDirY;
            double turnDot = i < count - 1
                ? nextDirX * pairDirX + nextDirY * pairDirY
                : 1;

            bool headingReversed = headingDotPair < 0 && !wasHardCorner;
            // A dot product below 0.2 means the direction turns by more than about 78.5°.
            bool sharpTurn = turnDot < 0.2;

            if (headingReversed || sharpTurn)
            {
                // A turn under about 128° (dot above -0.62) with more than one radius of stroke
                // remaining gets a single offset pair. Near-reversals and the last point, where
                // the remaining length is 0, get a round join instead.
                if (turnDot > HardCornerDpr && totalLength - src.RunningLength[i] > radiusI)
                {
                    // Sharp corner with stroke remaining: one offset pair across the previous direction.
                    double offX = prevDirX * radiusI;
                    double offY = prevDirY * radiusI;
                    // The sign of the 2-D cross product gives the side of the turn. It decides
                    // which track receives +prevDir·radius.
                    if (prevDirX * nextDirY - prevDirY * nextDirX < 0)
                    {
                        leftPointX = currX + offX;
                        leftPointY = currY + offY;
                        rightPointX = currX - offX;
                        rightPointY = currY - offY;
                    }
                    else
                    {
                        leftPointX = currX - offX;
                        leftPointY = currY - offY;
                        rightPointX = currX + offX;
                        rightPointY = currY + offY;
                    }
                    leftWorkingListX[leftWI] = leftPointX;
                    leftWorkingListY[leftWI] = leftPointY;
                    leftWI++;
                    rightWorkingListX[rightWI] = rightPointX;
                    rightWorkingListY[rightWI] = rightPointY;
                    rightWI++;
                }
                else
                {
                    // Round join: half-turn arcs around the input point, in opposite directions per side.
                    double inputX = src.InputX[i];
                    double inputY = src.InputY[i];
                    double offX = -prevDirY * radiusI;
                    double offY = prevDirX * radiusI;
                    double step = 1.0 / MaxRoundedCornerSteps;
                    double t = 0;
                    while (t < 1)
                    {
                        double angle = FixedPi * t;
                        double sin = Math.Sin(angle);
                        double cos = Math.Cos(angle);
                        leftPointX = inputX + (offX * cos - offY * sin);
                        leftPointY = inputY + (offX * sin + offY * cos);
                        leftWorkingListX[leftWI] = leftPointX;
                        leftWorkingListY[leftWI] = leftPointY;
                        leftWI++;

                        angle = FixedPi - FixedPi * t;
                        sin = Math.Sin(angle);
                        cos = Math.Cos(angle);
                        rightPointX = inputX + (offX * cos - offY * sin);
                        rightPointY = inputY + (offX * sin + offY * cos);
                        rightWorkingListX[rightWI] = rightPointX;
                        rightWorkingListY[rightWI] = rightPointY;
                        rightWI++;
                        t += step;
                    }
                }

                // Later smooth points are deduplicated against the corner's last edge points.
                prevLeftLineX = leftPointX;
                prevLeftLineY = leftPointY;
                prevRightLineX = rightPointX;
                prevRightLineY = rightPointY;
                // A reversal without a sharp turn leaves the flag unset.
                if (sharpTurn) wasHardCorner = true;
            }
            else
            {
                wasHardCorner = false;
                // Cap points always emit an exact perpendicular pair. They bypass the dedupe gate
                // and do not update prevLine or prevDir.
                if (src.IsCap[i])
                {
                    double offX = pairDirY * radiusI;
                    double offY = -pairDirX * radiusI;
                    leftWorkingListX[leftWI] = currX - offX;
                    leftWorkingListY[leftWI] = currY - offY;
                    leftWI++;
                    rightWorkingListX[rightWI] = currX + offX;
                    rightWorkingListY[rightWI] = currY + offY;
                    rightWI++;
                }
                else
                {
                    // Smooth path: offset along the normal of the blended direction.
                    double blendX = nextDirX + (pairDirX - nextDirX) * turnDot;
                    double offX = (nextDirY + (pairDirY - nextDirY) * turnDot) * radiusI;
                    double offY = -blendX * radiusI;

                    leftPointX = currX - offX;
                    leftPointY = currY - offY;
                    // The first two points are always kept. Each side gates independently, so the
                    // left and right counts can differ.
                    if (i <= 1 || Math.Pow(prevLeftLineX - leftPointX, 2) + Math.Pow(prevLeftLineY - leftPointY, 2) > threshold)
                    {
                        leftWorkingListX[leftWI] = leftPointX;
                        leftWorkingListY[leftWI] = leftPointY;
                        leftWI++;
                        prevLeftLineX = leftPointX;
                        prevLeftLineY = leftPointY;
                    }

                    rightPointX = currX + offX;
                    rightPointY = currY + offY;
                    if (i <= 1 || Math.Pow(prevRightLineX - rightPointX, 2) + Math.Pow(prevRightLineY - rightPointY, 2) > threshold)
                    {
                        rightWorkingListX[rightWI] = rightPointX;
                        rightWorkingListY[rightWI] = rightPointY;
                        rightWI++;
                        prevRightLineX = rightPointX;
                        prevRightLineY = rightPointY;
                    }

                    prevDirX = pairDirX;
                    prevDirY = pairDirY;
                }
            }
        }

        // Example: size 16 gives a tolerance of 0.8.
        var maxCenterlineSimplificationTolerance = size * TrackToleranceRatio;
        tracks.LeftCount = SimplifyTrack(leftWorkingListX, leftWorkingListY, leftWI, maxCenterlineSimplificationTolerance);
        tracks.RightCount = SimplifyTrack(rightWorkingListX, rightWorkingListY, rightWI, maxCenterlineSimplificationTolerance);

        tracks.LeftX = leftWorkingListX;
        tracks.LeftY = leftWorkingListY;
        tracks.RightX = rightWorkingListX;
        tracks.RightY = rightWorkingListY;
        return tracks;
    }

    /// <summary>
    /// Number of segments needed so that each chord of an arc of the given radius and sweep
    /// stays within <paramref name="tol"/> of the arc, clamped to
    /// [<paramref name="minSteps"/>, <paramref name="maxSteps"/>].
    /// </summary>
    private static int ArcSteps(double radius, double sweep, double tol, int minSteps, int maxSteps)
    {
        // This returns early when the radius is within tolerance. It also keeps 1 − tol/radius
        // inside acos's domain, since a radius below tol/2 would give NaN.
        if (radius <= tol) return minSteps;
        // A chord spanning angle θ strays r(1 − cos(θ/2)) from the arc. For radius 8 and tol 0.32,
        // θ ≈ 0.568, so a half-turn needs 6 steps.
        var stepAngle = 2 * Math.Acos(1 - (tol / radius));
        return Math.Min(Math.Max((int)Math.Ceiling(sweep / stepAngle), minSteps), maxSteps);
    }

    /// <summary>Generates the closed polygon outline for a point list.</summary>
    public static List<Vec> Outline(TrackSource src, StrokeOptions options)
    {
        var size = options.Size;
        var startCap = options.Start.Cap;
        var endCap = options.End.Cap;
        var closed = options.Last;
        int count = src.Count;

        if (count <= 0 || !(size > 0))
            return new List<Vec>();

        var totalLength = src.RunningLength[count - 1];
        double taper = StrokeOptions.ResolveTaper(options.Start.Taper, size, totalLength);
        double taperEnd = StrokeOptions.ResolveTaper(options.End.Taper, size, totalLength);

        var tracks = BuildTracks(src, options);
        // The tolerance has a floor of 0.05 for small sizes; size 16 gives 0.32.
        double tolerance = Math.Max(TrackToleranceRatio, size * 0.02);
        double startRadius = src.Radius[0];

        var S = new Vec(src.X[0], src.Y[0], src.Z[0]);
        // For a single point, Q is placed off S so that the dot has a nonzero direction to start
        // from.
        Vec Q = count > 1
            ? new Vec(src.X[count - 1], src.Y[count - 1], src.Z[count - 1])
            : Vec.AddXY(S, 1.0, 1.0);

        // Single point: draw a full dot.
        if (count == 1)
        {
            // An incomplete single point with a taper falls through to the track path instead of
            // becoming a dot.
            if ((taper == 0 && taperEnd == 0) || closed)
            {
                var dir = Vec.Sub(S, Q).Uni;
                var dotStart = Vec.Add(S, Vec.Mul(dir.Per, -startRadius));
                var dot = new List<Vec>();
                int dotSteps = ArcSteps(startRadius, 2 * FixedPi, tolerance, MinRoundedCornerSteps, MaxRoundedCornerSteps);
                double dotDt = 1.0 / dotSteps;
                double dotT = dotDt;
                while (dotT <= 1)
                {
                    dot.Add(Vec.RotWith(dotStart, S, 2 * FixedPi * dotT));
                    dotT += dotDt;
                }
                return dot;
            }
        }

        // Both edges are needed to form an outline.
        if (tracks.LeftCount <= 0 || tracks.RightCount <= 0)
            return new List<Vec>();

        // Start cap.
        var startO = new List<Vec>();
        // With a start taper there is no start cap, and the polygon closes straight from the right
        // track's first point to the left's.
        if (taper == 0)
        {
            // A single point with only an end taper gets no start cap.
            if (taperEnd == 0 || count != 1)
            {
                if (startCap)
                {
                    var bStart = new Vec(tracks.RightX[0], tracks.RightY[0], 1);
                    // The half-turn cap runs from the right track's first point around S, with 4
                    // to 8 steps.
                    int steps = ArcSteps(startRadius, FixedPi, tolerance, 4, 8);
                    double dt = 1.0 / steps;
                    double t = dt;
                    while (t <= 1)
                    {
                        startO.Add(Vec.RotWith(bStart, S, FixedPi * t));
                        t += dt;
                    }
                }
                else
                {
                    // The flat start is four points across the first track width, with the inner
                    // pair at 0.51 and the outer pair at 0.5 of the width.
                    var seedBracketWidth = new Vec(tracks.LeftX[0] - tracks.RightX[0], tracks.LeftY[0] - tracks.RightY[0], 1);
                    var seedBracket = Vec.Mul(seedBracketWidth, 0.5);
                    var seedBracketCentreMarginCap = Vec.Mul(seedBracketWidth, 0.51);
                    startO.AddRange(new[]
                    {
                        Vec.Sub(S, seedBracket),
                        Vec.Sub(S, seedBracketCentreMarginCap),
                        Vec.Add(S, seedBracketCentreMarginCap),
                        Vec.Add(S, seedBracket)
                    });
                }
            }
        }

        // End cap.
        var endO = new List<Vec>();
        double endRadius = src.Radius[count - 1];
        double endDirX = 1;
        double endDirY = 1;
        // A single point keeps (1, 1). A zero-length final segment gives a zero normal, which
        // collapses the cap onto Q.
        if (count > 1)
        {
            var dx = src.X[count - 2] - src.X[count - 1];
            var dy = src.Y[count - 2] - src.Y[count - 1];
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len == 0)
            {
                endDirX = dx;
                endDirY = dy;
            }
            else
            {
                endDirX = dx / len;
                endDirY = dy / len;
            }
        }
        var endNormal = new Vec(-endDirY, endDirX, 1);

        // A tapered end converges on the tip Q instead of getting a cap.
        if (taperEnd != 0 || (taper != 0 && count == 1))
        {
            endO.Add(Q);
        }
        else if (endCap)
        {
            var capStart = Vec.Add(Q, Vec.Mul(endNormal, endRadius));
            int capSteps = ArcSteps(endRadius, CapSweep, tolerance, MinCapSteps, MaxCapSteps);
            double capDt = 1.0 / capSteps;
            double capT = capDt;
            // The strict < 1 leaves out the sweep's final position, and the right track's last
            // point comes next.
            while (capT < 1)
            {
                endO.Add(Vec.RotWith(capStart, Q, CapSweep * capT));
                capT += capDt;
            }
        }
        else
        {
            endO.AddRange(new[]
            {
                Vec.Add(Q, Vec.Mul(endNormal, endRadius)),
                Vec.Add(Q, Vec.Mul(endNormal, endRadius * 0.99)),
                Vec.Sub(Q, Vec.Mul(endNormal, endRadius * 0.99)),
                Vec.Sub(Q, Vec.Mul(endNormal, endRadius))
            });
        }

        // Left → end cap → right (reversed) → start cap.
        var result = tracks.Left;
        result.AddRange(endO);
        for (int i = tracks.RightCount - 1; i >= 0; i--)
            result.Add(new Vec(tracks.RightX[i], tracks.RightY[i], 1));
        result.AddRange(startO);

        return result;
    }

    /// <summary>
    /// Generates the stroke outline for a point list.
    /// </summary>
    /// <param name="points">The input pointer-path points.</param>
    /// <param name="options">The stroke options.</param>
    public static List<Vec> GetStroke(IReadOnlyList<Vec> points, StrokeOptions options)
    {
        var pipeline = new StrokePipeline();
        pipeline.Ingest(points, options);
        if (pipeline.PointCount <= 0)
            return new List<Vec>();

        // Radii are filled in before the track source is loaded, because Outline reads src.Radius.
        pipeline.ComputeRadii(options);
        var trackSource = new TrackSource();
        trackSource.Load(pipeline);
        return Outline(trackSource, options);
    }

    /// <summary>
    /// Like <see cref="GetStroke"/> but returns the <see cref="StrokePoint"/> records
    /// of the ingested path.
    /// </summary>
    /// <param name="points">The input pointer-path points.</param>
    /// <param name="options">The stroke options.</param>
    public static List<StrokePoint> GetStrokePoints(IReadOnlyList<Vec> points, StrokeOptions options)
    {
        var pipeline = new StrokePipeline();
        pipeline.Ingest(points, options);
        // Only ingestion runs here: no radii and no outline.
        return pipeline.StrokePoints();
    }
}

namespace Elsarex.Motor;

/// <summary>
/// One ingested point of a stroke: the eased position, the input point it came from, its pressure,
/// the unit direction back to the previous point, the distance from it and the length of the
/// stroke so far.
/// </summary>
public sealed record StrokePoint(Vec Point, Vec Input, double Pressure, Vec Vector, double Distance, double RunningLength);

/// <summary>
/// Turns input points (Z is pressure) into stroke points and gives each one its radius, following
/// the rules of the perfect-freehand stroke algorithm.
/// </summary>
public sealed class StrokePipeline
{
    /// <summary>How fast simulated pressure follows the speed of the stroke.</summary>
    private const double RateOfPressureChange = 0.275;

    private readonly List<StrokePoint> _points = [];

    public int PointCount => _points.Count;

    /// <summary>The radius of each point, filled by <see cref="ComputeRadii"/>.</summary>
    public double[] Radii { get; private set; } = [];

    public List<StrokePoint> StrokePoints() => [.. _points];

    public void Ingest(IReadOnlyList<Vec> points, StrokeOptions options)
    {
        _points.Clear();
        if (points.Count == 0)
        {
            return;
        }
        // A lone point gets a second one beside it, so the stroke has a direction.
        var input = points.Count == 1 ? [points[0], Vec.AddXY(points[0], 1, 1)] : points;
        // Streamline 0 takes each input point as it is; streamline 1 still moves 15% of the way.
        double t = 0.15 + (1 - options.Streamline) * 0.85;
        var first = new StrokePoint(new Vec(input[0].X, input[0].Y), input[0], input[0].Z, new Vec(1, 1), 0, 0);
        _points.Add(first);
        var prev = first;
        double runningLength = 0;
        bool reachedSize = false;
        int last = input.Count - 1;
        for (int i = 1; i < input.Count; i++)
        {
            var point = options.Last && i == last ? new Vec(input[i].X, input[i].Y) : Vec.Lrp(prev.Point, input[i], t);
            if (Vec.ApproxEquals(prev.Point, point))
            {
                continue;
            }
            double distance = Vec.Dist(point, prev.Point);
            runningLength += distance;
            // Until the stroke is as long as it is wide, only the last point is kept.
            if (i < last && !reachedSize)
            {
                if (runningLength < options.Size)
                {
                    continue;
                }
                reachedSize = true;
            }
            prev = new StrokePoint(point, input[i], input[i].Z, Vec.Sub(prev.Point, point).Uni, distance, runningLength);
            _points.Add(prev);
        }
        // The first point takes the direction of the second.
        _points[0] = first with { Vector = _points.Count > 1 ? _points[1].Vector : new Vec(0, 0) };
    }

    public void ComputeRadii(StrokeOptions options)
    {
        double size = options.Size;
        double totalLength = _points.Count > 0 ? _points[^1].RunningLength : 0;
        double taperStart = StrokeOptions.ResolveTaper(options.Start.Taper, size, totalLength);
        double taperEnd = StrokeOptions.ResolveTaper(options.End.Taper, size, totalLength);
        var easeStart = options.Start.Easing ?? Easings.EaseOutQuad;
        var easeEnd = options.End.Easing ?? Easings.EaseOutCubic;
        // The simulated pressure starts from the first ten points, so a stroke does not open at an
        // arbitrary width.
        double prevPressure = _points.Take(10).Aggregate(_points.Count > 0 ? _points[0].Pressure : 0.5,
            (acc, p) => (acc + (options.SimulatePressure ? Simulated(acc, p.Distance, size) : p.Pressure)) / 2);
        Radii = new double[_points.Count];
        for (int i = 0; i < _points.Count; i++)
        {
            var p = _points[i];
            double radius = size / 2;
            if (options.Thinning != 0)
            {
                double pressure = options.SimulatePressure ? Simulated(prevPressure, p.Distance, size) : p.Pressure;
                prevPressure = pressure;
                radius = size * options.Easing(0.5 - options.Thinning * (0.5 - pressure));
            }
            double ts = p.RunningLength < taperStart ? easeStart(p.RunningLength / taperStart) : 1;
            double te = totalLength - p.RunningLength < taperEnd ? easeEnd((totalLength - p.RunningLength) / taperEnd) : 1;
            Radii[i] = Math.Max(0.01, radius * Math.Min(ts, te));
        }
    }

    /// <summary>A fast stroke presses lightly and a slow one hard.</summary>
    private static double Simulated(double previous, double distance, double size)
    {
        double speed = Math.Min(1, distance / size);
        return Math.Min(1, previous + (Math.Min(1, 1 - speed) - previous) * (speed * RateOfPressureChange));
    }
}

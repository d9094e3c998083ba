namespace Elsarex.Motor;

/// <summary>
/// The stroke points of a <see cref="StrokePipeline"/> as parallel arrays, the form that
/// <see cref="StrokeOutline.BuildTracks"/> and <see cref="StrokeOutline.Outline"/> read.
/// </summary>
public sealed class TrackSource
{
    public int Count;
    public double[] X = [];
    public double[] Y = [];
    /// <summary>Pressure.</summary>
    public double[] Z = [];
    public double[] Radius = [];
    public double[] RunningLength = [];
    public double[] InputX = [];
    public double[] InputY = [];
    /// <summary>
    /// True for the last point, which ends the tracks with an exact pair across the stroke for the
    /// end cap to join.
    /// </summary>
    public bool[] IsCap = [];

    public void Load(StrokePipeline pipeline)
    {
        var points = pipeline.StrokePoints();
        Count = points.Count;
        X = [.. points.Select(p => p.Point.X)];
        Y = [.. points.Select(p => p.Point.Y)];
        Z = [.. points.Select(p => p.Pressure)];
        Radius = [.. pipeline.Radii];
        RunningLength = [.. points.Select(p => p.RunningLength)];
        InputX = [.. points.Select(p => p.Input.X)];
        InputY = [.. points.Select(p => p.Input.Y)];
        IsCap = [.. points.Select((_, i) => i == Count - 1)];
    }
}

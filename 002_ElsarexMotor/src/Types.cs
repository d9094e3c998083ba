/*
 * Defines the JSON-serializable id and the immutable property records for geometric, freehand and
 * arrow annotations. Every property is init-only with a default, so an unset record is a 100-unit
 * shape with stroke width 8 and the Swatches.Red swatch.
 */
using System.Text.Json.Serialization;

namespace Elsarex.Motor;

/// <summary>Stable annotation shape id — a GUID stored upper-case.</summary>
public readonly record struct AnnoShapeId
{
    /// <summary>
    /// Serialized as raw; the constructor's raw parameter rebuilds it on read.
    /// </summary>
    [JsonPropertyName("raw")]
    public string Raw { get; init; }

    [JsonConstructor]
    public AnnoShapeId(string raw) => Raw = raw;

    /// <summary>
    /// Ids from New are upper-case, but a string passed to the constructor is kept as given.
    /// </summary>
    public static AnnoShapeId New() => new(Guid.NewGuid().ToString().ToUpperInvariant());
}

/// <summary>
/// Properties of a geometric annotation shape.
/// </summary>
public sealed record GeoProps
{
    public GeoKind Geo { get; init; } = GeoKind.Rectangle;
    public double W { get; init; } = 100;
    public double H { get; init; } = 100;
    public AnnotationSwatch Swatch { get; init; } = Swatches.Red;
    public double StrokeWidth { get; init; } = 8;
    public AnnoFillStyle Fill { get; init; } = AnnoFillStyle.None;
    public DashStyle Dash { get; init; } = DashStyle.Solid;
    public double CornerRadius { get; init; }
}

/// <summary>Properties of a freehand drawing annotation.</summary>
public sealed record DrawProps
{
    /// <summary>
    /// Each instance gets a new list, but with-copies share the same list object.
    /// </summary>
    public List<Vec> Points { get; init; } = new();
    public bool IsComplete { get; init; }
    public bool IsPen { get; init; }
    public bool IsClosed { get; init; }
    public AnnotationSwatch Swatch { get; init; } = Swatches.Red;
    public double StrokeWidth { get; init; } = 8;

    // List equality is identity by default; use value equality instead.
    public bool Equals(DrawProps? other) =>
        other is not null
        && Points.SequenceEqual(other.Points)
        && IsComplete == other.IsComplete
        && IsPen == other.IsPen
        && IsClosed == other.IsClosed
        && Swatch == other.Swatch
        && StrokeWidth == other.StrokeWidth;

    /// <summary>
    /// Hashes only the point count, which stays consistent with Equals because equal sequences have
    /// equal counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Points.Count, IsComplete, IsPen, IsClosed, Swatch, StrokeWidth);
}

/// <summary>
/// Properties of an arrow annotation.
/// </summary>
public sealed record ArrowProps
{
    public Vec Start { get; init; } = new(0, 0);
    /// <summary>
    /// By default the arrow runs 100 units along the x axis, unbent, with a head only at End.
    /// </summary>
    public Vec End { get; init; } = new(100, 0);
    public double Bend { get; init; }
    public Arrowhead ArrowheadStart { get; init; } = Arrowhead.None;
    public Arrowhead ArrowheadEnd { get; init; } = Arrowhead.Arrow;
    public AnnotationSwatch Swatch { get; init; } = Swatches.Red;
    public double StrokeWidth { get; init; } = 8;
    public DashStyle Dash { get; init; } = DashStyle.Solid;
}

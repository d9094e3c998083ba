using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Elsarex.Motor;

/// <summary>
/// A single canvas annotation. Position is held in X/Y and rotation in
/// Rotation; both are folded into PageTransform.
/// </summary>
public sealed record AnnoShape
{
    /// <summary>
    /// The identity stays fixed across with-expressions, since copying a record does not call this
    /// constructor.
    /// </summary>
    public AnnoShapeId Id { get; init; }
    /// <summary>
    /// X, Y and Rotation are the only stored placement; any change to them is seen through
    /// PageTransform.
    /// </summary>
    public double X { get; init; }
    public double Y { get; init; }
    /// <summary>
    /// Rotation is passed unchanged to Mat.Compose, so its unit is whatever Compose expects.
    /// </summary>
    public double Rotation { get; init; }
    /// <summary>
    /// Defaults to fully opaque so that a shape created without an explicit opacity is visible.
    /// </summary>
    public double Opacity { get; init; } = 1.0;
    /// <summary>
    /// Required, so every shape must name a kind; the derived properties below all switch on it.
    /// </summary>
    public required AnnoShapeKind Kind { get; init; }

    /// <summary>
    /// A fresh identity is minted on every construction, including deserialization, so a stored Id
    /// is only kept because its init setter overwrites this one afterwards.
    /// </summary>
    public AnnoShape() { Id = AnnoShapeId.New(); }

    /// <summary>Folds X/Y/Rotation into a single transform.</summary>
    [JsonIgnore]
    public Mat PageTransform => Mat.Compose(X, Y, Rotation);

    /// <summary>Stroke width: props.StrokeWidth on Geo/Draw/Arrow, 0 for all other kinds.</summary>
    [JsonIgnore]
    public double StrokeWidth => Kind switch
    {
        AnnoShapeKind.Geo g => g.Props.StrokeWidth,
        AnnoShapeKind.Draw d => d.Props.StrokeWidth,
        AnnoShapeKind.Arrow a => a.Props.StrokeWidth,
        _ => 0,
    };

    /// <summary>Inverse-map for restoring a tool selection after undo/redo.</summary>
    [JsonIgnore]
    public AnnotationTool Tool => Kind switch
    {
        AnnoShapeKind.Geo { Props.Geo: GeoKind.Rectangle } g
            => g.Props.Fill != AnnoFillStyle.None ? AnnotationTool.FilledRectangle : AnnotationTool.Rectangle,
        AnnoShapeKind.Geo => AnnotationTool.Ellipse,
        AnnoShapeKind.Draw => AnnotationTool.Freehand,
        AnnoShapeKind.Arrow { Props: { ArrowheadStart: Arrowhead.None,
                                       ArrowheadEnd: Arrowhead.None } } => AnnotationTool.Line,
        AnnoShapeKind.Arrow => AnnotationTool.Arrow,
        AnnoShapeKind.Text => AnnotationTool.Text,
        AnnoShapeKind.Redaction r => r.Props is { Kind: RedactionKind.Blur }
            ? AnnotationTool.Blur : AnnotationTool.Pixelate,
        AnnoShapeKind.Highlight => AnnotationTool.Highlight,
        AnnoShapeKind.Numbered => AnnotationTool.NumberedCircle,
        _ => throw new System.InvalidOperationException("Unknown shape kind"),
    };

    /// <summary>Pure function of Kind — single source of truth for tool→color.
    /// Redaction and Highlight have no Swatch and return null.</summary>
    [JsonIgnore]
    public AnnotationSwatch? Swatch => Kind switch
    {
        AnnoShapeKind.Geo g => g.Props.Swatch,
        AnnoShapeKind.Draw d => d.Props.Swatch,
        AnnoShapeKind.Arrow a => a.Props.Swatch,
        AnnoShapeKind.Text t => t.Props.Swatch,
        AnnoShapeKind.Numbered n => n.Props.Swatch,
        _ => null,
    };

    /// <summary>
    /// Only Geo, Draw and Arrow are decided by their props; Arrow is never filled, and Text,
    /// Redaction, Highlight and Numbered fall through to true.
    /// </summary>
    [JsonIgnore]
    public bool IsFilled => Kind switch
    {
        AnnoShapeKind.Geo g => g.Props.Fill != AnnoFillStyle.None,
        AnnoShapeKind.Draw d => d.Props.IsClosed,
        AnnoShapeKind.Arrow => false,
        _ => true,
    };

    /// <summary>True for an arrow or line.</summary>
    [JsonIgnore] public bool IsArrow => Kind is AnnoShapeKind.Arrow;

    /// <summary>True for text.</summary>
    [JsonIgnore] public bool IsText => Kind is AnnoShapeKind.Text;

    /// <summary>True for redaction blur/pixelate.</summary>
    [JsonIgnore] public bool IsRedaction => Kind is AnnoShapeKind.Redaction;

    /// <summary>True for a highlight.</summary>
    [JsonIgnore] public bool IsHighlight => Kind is AnnoShapeKind.Highlight;

    /// <summary>Geometry props, or null for non-geo kinds.</summary>
    [JsonIgnore] public GeoProps? GeoProps => (Kind as AnnoShapeKind.Geo)?.Props;
    /// <summary>Draw props, or null for non-draw kinds.</summary>
    [JsonIgnore] public DrawProps? DrawProps => (Kind as AnnoShapeKind.Draw)?.Props;
    /// <summary>Arrow props, or null for non-arrow kinds.</summary>
    [JsonIgnore] public ArrowProps? ArrowProps => (Kind as AnnoShapeKind.Arrow)?.Props;
    /// <summary>Text props, or null for non-text kinds.</summary>
    [JsonIgnore] public TextProps? TextProps => (Kind as AnnoShapeKind.Text)?.Props;
    /// <summary>Redaction props, or null for non-redaction kinds.</summary>
    [JsonIgnore] public RedactionProps? RedactionProps => (Kind as AnnoShapeKind.Redaction)?.Props;
    /// <summary>Numbered props, or null for non-numbered kinds.</summary>
    [JsonIgnore] public NumberedProps? NumberedProps => (Kind as AnnoShapeKind.Numbered)?.Props;
}

using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elsarex.Motor;

/// <summary>
/// The seven shape kinds the UI can create. Each carries tool-specific
/// properties in its payload record.
/// </summary>
/// <remarks>
/// Polymorphic serialization: <c>AnnoShapeKindConverter</c> is attached
/// through the type's <c>JsonConverter</c> attribute rather than through
/// serializer options, so the dispatch is pinned to the type.
/// </remarks>
[JsonConverter(typeof(AnnoShapeKindConverter))]
public abstract record AnnoShapeKind
{
    /// <summary>
    /// Each kind holds exactly one props record, so a shape's kind and its tool-specific data
    /// cannot disagree; adding a kind means extending every Kind switch in AnnoShape and the
    /// converter.
    /// </summary>
    public sealed record Geo(GeoProps Props) : AnnoShapeKind;
    public sealed record Draw(DrawProps Props) : AnnoShapeKind;
    public sealed record Arrow(ArrowProps Props) : AnnoShapeKind;
    public sealed record Text(TextProps Props) : AnnoShapeKind;
    public sealed record Redaction(RedactionProps Props) : AnnoShapeKind;
    public sealed record Highlight(HighlightProps Props) : AnnoShapeKind;
    public sealed record Numbered(NumberedProps Props) : AnnoShapeKind;
}

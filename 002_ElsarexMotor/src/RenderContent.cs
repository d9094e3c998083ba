namespace Elsarex.Motor;

/// <summary>Describes one render element payload.</summary>
public abstract record RenderContent
{
  /// <summary>Geometry for a path-driven render element.</summary>
  public sealed record Path(PathData Data) : RenderContent;

  /// <summary>Redaction geometry and mask effect.</summary>
  public sealed record Redaction(RedactionProps Props) : RenderContent;

  /// <summary>Spotlight bounds.</summary>
  public sealed record Spotlight(double Width, double Height) : RenderContent;

  /// <summary>Numbered callout badge geometry and label data.</summary>
  public sealed record Numbered(NumberedProps Props) : RenderContent;

  /// <summary>Glyph path geometry for text rendering.</summary>
  public sealed record Glyphs(PathData Data) : RenderContent;
}

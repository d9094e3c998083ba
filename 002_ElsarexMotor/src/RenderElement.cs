namespace Elsarex.Motor;

/// <summary>Describes one render element.</summary>
public sealed record RenderElement
{
  /// <summary>Gets the annotation content.</summary>
  public required RenderContent Content { get; init; }

  /// <summary>Gets the annotation fill style.</summary>
  public AnnotationSwatch? Fill { get; init; }

  /// <summary>Gets the annotation stroke style.</summary>
  public AnnotationSwatch? Stroke { get; init; }

  /// <summary>Gets the stroke width.</summary>
  public double StrokeWidth { get; init; } = 1.0;

  /// <summary>Gets whether path filling uses even-odd winding.</summary>
  public bool UsesEvenOddFill { get; init; }

  /// <summary>Gets dash intervals used when stroking.</summary>
  public double[] Dashes { get; init; } = [];

  /// <summary>Gets offset into the dash sequence.</summary>
  public double DashPhase { get; init; }

  /// <summary>Gets path when this render element carries geometry.</summary>
  public PathData? Path => this.Content switch
  {
    RenderContent.Path p => p.Data,
    RenderContent.Glyphs g => g.Data,
    _ => null,
  };

  /// <summary>Gets whether this element is a redaction region.</summary>
  public bool IsRedaction => this.Content is RenderContent.Redaction;

  /// <summary>Gets whether this element is a spotlight scrim.</summary>
  public bool IsSpotlight => this.Content is RenderContent.Spotlight;
}

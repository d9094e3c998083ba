namespace Elsarex.Motor;

/// <summary>Properties of a text annotation.</summary>
public sealed record TextProps
{
    /// <summary>UTF-8 text. <c>\n</c> creates a line break.</summary>
    public string Text { get; init; } = "";
    /// <summary>Fill colour.</summary>
    public AnnotationSwatch Swatch { get; init; } = Swatches.Red;
    /// <summary>Font size in source-backing pixels. Default 48.</summary>
    public double FontSize { get; init; } = 48;
    /// <summary>Font family. Default <see cref="AnnoFontFamily.Pro"/>.</summary>
    public AnnoFontFamily FontFamily { get; init; } = AnnoFontFamily.Pro;
    /// <summary>Bold modifier applied after family. Default <c>true</c>.</summary>
    public bool IsBold { get; init; } = true;
    /// <summary>Italic modifier applied after family.</summary>
    public bool IsItalic { get; init; } = false;
    /// <summary>Underline drawn at the baseline.</summary>
    public bool IsUnderline { get; init; } = false;
    /// <summary>Horizontal alignment within <see cref="W"/>. Default <see cref="TextAlign.Start"/>.</summary>
    public TextAlign Align { get; init; } = TextAlign.Start;
    /// <summary>Wrap width in points. Default 16. Ignored when <see cref="AutoSize"/> is true.</summary>
    public double W { get; init; } = 16;
    /// <summary>When true, computes <c>W</c> ignoring the caller supplied one, based on the longest sentence in <c>Text</c>.</summary>
    public bool AutoSize { get; init; } = true;
}

/// <summary>Properties of a redaction annotation.</summary>
public sealed record RedactionProps
{
    /// <summary>Fill pattern. Default <see cref="RedactionKind.Blur"/>.</summary>
    public RedactionKind Kind { get; init; } = RedactionKind.Blur;
    /// <summary>Envelope width in points. Default 100.</summary>
    public double W { get; init; } = 100;
    /// <summary>Envelope height in points. Default 100.</summary>
    public double H { get; init; } = 100;
    /// <summary>Pattern darkness 0..1. Default 0.55.</summary>
    public double Density { get; init; } = 0.55;
}

/// <summary>Properties of a highlight annotation.</summary>
public sealed record HighlightProps
{
    /// <summary>Width in points. Default 100.</summary>
    public double W { get; init; } = 100;
    /// <summary>Height in points. Default 100.</summary>
    public double H { get; init; } = 100;
}

/// <summary>Properties of a numbered circle annotation.</summary>
public sealed record NumberedProps
{
    /// <summary>Counter to paint. Default 1.</summary>
    public int Value { get; init; } = 1;
    /// <summary>Bounding-circle diameter. Default 64.</summary>
    public double Diameter { get; init; } = 64;
    /// <summary>Disc fill colour. Default red.</summary>
    public AnnotationSwatch Swatch { get; init; } = Swatches.Red;
}

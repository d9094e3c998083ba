/*
 * Declares the fixed option sets that annotation tools, shapes, fills, fonts, backgrounds,
 * redaction, shadows and edit handles choose from.
 */
namespace Elsarex.Motor;

public enum AnnoFillStyle
{
    None,
    Solid
}

public enum AnnoFontFamily
{
    Pro,
    Compact,
    Rounded
}

public enum AnnotationTool
{
    Select,
    Rectangle,
    FilledRectangle,
    Ellipse,
    Line,
    Arrow,
    Freehand,
    NumberedCircle,
    Text,
    Highlight,
    Pixelate,
    Blur
}

public enum BackgroundKind
{
    None,
    Solid,
    Gradient
}

public enum GeoKind
{
    Rectangle,
    Ellipse
}

/// <summary>
/// Eight resize handles run clockwise from the top-left corner, followed by a rotate handle and
/// three arrow handles.
/// </summary>
public enum HandleKind
{
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
    Rotate,
    ArrowStart,
    ArrowMiddle,
    ArrowEnd
}

public enum RedactionKind
{
    Blur,
    Pixelate
}

public enum ShadowStyle
{
    Soft,
    Long,
    Glow,
    Crisp
}

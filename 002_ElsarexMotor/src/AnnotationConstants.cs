namespace Elsarex.Motor;

public static class ArrowConstants
{
    /// <summary>Minimum length for an arrow.</summary>
    public const double MinArrowLength = 10.0;

    /// <summary>Offset applied to arrow endpoints that bind to a shape.</summary>
    public const double BoundArrowOffset = 10.0;

    /// <summary>
    /// Paired with MinArrowBend as a bound on arrow bends.
    /// </summary>
    public const double WayTooBigArrowBendFactor = 10.0;

    /// <summary>Lower bound for an arrow's bend.</summary>
    public const double MinArrowBend = 8.0;

    /// <summary>
    /// Epsilon for "two normalized anchor points are effectively equal" checks.
    /// </summary>
    public const double NormalizedAnchorEpsilon = 0.001;
}

/// <summary>
/// Draw is listed apart from Solid, Dashed and Dotted as its own dash style.
/// </summary>
public enum DashStyle
{
    Draw,
    Solid,
    Dashed,
    Dotted
}

/// <summary>
/// Chooses how dashes treat a stroke's terminals: Outset, Skip or None.
/// </summary>
public enum DashTerminal
{
    Outset,
    Skip,
    None
}

public enum Arrowhead
{
    None,
    Arrow,
    Triangle,
    Square,
    Dot,
    Diamond,
    Inverted,
    Bar
}

/// <summary>Which endpoint of an arrow or line.</summary>
public enum ArrowTerminal
{
    Start,
    End
}

public enum TextAlign
{
    Start,
    Middle,
    End
}

public static class TextMetrics
{
    /// <summary>Narrowest the editable text bounds may get.</summary>
    public const double MinWidth = 16.0;

    /// <summary>Line-spacing multiple for label text.</summary>
    public const double LineHeightMultiple = 1.35;
}

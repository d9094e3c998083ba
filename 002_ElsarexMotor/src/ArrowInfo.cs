/*
 * Holds a computed arrow: bindings, end points, midpoint and a body that is either a straight
 * segment or an arc.
 */
namespace Elsarex.Motor;

public abstract record ArrowBody
{
    public sealed record Straight(Vec Start, Vec End) : ArrowBody;
    public sealed record Arc(ArcInfo Info) : ArrowBody;
}

public sealed record ArrowInfo(
    ArrowBindings Bindings,
    ArrowPoint Start,
    ArrowPoint End,
    Vec Middle,
    ArrowBody Body,
    ArcInfo? HandleArc,
    bool IsValid)
{
    public bool IsStraight => Body is ArrowBody.Straight;
}

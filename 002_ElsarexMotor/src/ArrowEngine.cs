/*
 * Builds arrow geometry for a shape: shapes without arrow properties yield null, straight arrows
 * go to StraightArrow, and all others to CurvedArrow with the document's bindings.
 */
namespace Elsarex.Motor;

public static class ArrowEngine
{
    public static ArrowInfo? GetArrowInfo(AnnoDocument document, AnnoShape shape)
    {
        var arrowProps = shape.ArrowProps;

        if (arrowProps is null)
        {
            return null;
        }

        var bindings = document.ArrowBindings(shape.Id);

        if (ArrowShared.IsArrowStraight(arrowProps))
        {
            return StraightArrow.Info(document, shape, bindings);
        }

        return CurvedArrow.Info(document, shape, bindings);
    }
}

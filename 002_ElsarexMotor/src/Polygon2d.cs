/*
 * A closed polyline whose fill flag is chosen by the caller.
 */
namespace Elsarex.Motor
{
    public class Polygon2d(IReadOnlyList<Vec> points, bool isFilled) : Polyline2d(points, true, isFilled) { }
}

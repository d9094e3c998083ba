/*
 * An axis-aligned rectangle stored as a closed polygon of its four corners, starting at (x, y).
 * Bounds come from the stored position and size rather than from the vertices.
 */
namespace Elsarex.Motor
{
    public sealed class Rectangle2d : Polygon2d
    {
        private readonly double _x;
        private readonly double _y;
        private readonly double _w;
        private readonly double _h;

        public Rectangle2d(double width, double height, bool isFilled, double x = 0, double y = 0)
            : base([new(x, y), new(x + width, y), new(x + width, y + height), new(x, y + height)], isFilled)
        {
            _x = x; _y = y; _w = width; _h = height;
        }

        protected override Box ComputeBounds() => new(_x, _y, _w, _h);
    }
}

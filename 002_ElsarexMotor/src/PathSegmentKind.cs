/*
 * Names the step kinds a path is built from, move through close.
 */
namespace Elsarex.Motor;

public enum PathSegmentKind
{
    Move,
    Line,
    Quad,
    Cubic,
    Close
}

/*
 * Describes selection handles and the box they act on. Each handle kind reports its role, which
 * axes it scales and its anchor, while the bounds map box points into page space through
 * Transform.
 */
using System.Collections.Generic;

namespace Elsarex.Motor;

public readonly record struct AnnoSelectionHandle(HandleKind Kind, int Corner = 0)
{
    public bool IsCorner => Kind is HandleKind.TopLeft or HandleKind.TopRight
        or HandleKind.BottomRight or HandleKind.BottomLeft;

    public bool IsRotate => Kind == HandleKind.Rotate;

    public bool IsArrowHandle => Kind is HandleKind.ArrowStart or HandleKind.ArrowMiddle
        or HandleKind.ArrowEnd;

    /// <summary>
    /// Anchors are normalized box points with a homogeneous 1. Each mirrors the opposite handle's
    /// anchor, so TopLeft gives (1,1) and BottomRight gives (0,0). Rotate and arrow handles have no
    /// anchor.
    /// </summary>
    public Vec? Anchor => Kind switch
    {
        HandleKind.TopLeft => new Vec(1, 1, 1),
        HandleKind.Top => new Vec(0.5, 1, 1),
        HandleKind.TopRight => new Vec(0, 1, 1),
        HandleKind.Right => new Vec(0, 0.5, 1),
        HandleKind.BottomRight => new Vec(0, 0, 1),
        HandleKind.Bottom => new Vec(0.5, 0, 1),
        HandleKind.BottomLeft => new Vec(1, 0, 1),
        HandleKind.Left => new Vec(1, 0.5, 1),
        _ => null,
    };

    public bool ScalesX => Kind is HandleKind.TopLeft or HandleKind.TopRight or HandleKind.Right
        or HandleKind.BottomRight or HandleKind.BottomLeft or HandleKind.Left;

    public bool ScalesY => Kind is HandleKind.TopLeft or HandleKind.Top or HandleKind.TopRight
        or HandleKind.BottomRight or HandleKind.Bottom or HandleKind.BottomLeft;
}

public readonly record struct AnnoSelectionBounds(Box Box, Mat Transform)
{
    public List<Vec> PageCorners => Transform.ApplyToPoints(Box.Corners);
    public Vec PageCenter => Transform.ApplyToPoint(Box.Center);

    /// <summary>
    /// Normalized coordinates scale into the box before the transform. For example, X 10, W 40 and
    /// a normalized X of 0.5 give 30.
    /// </summary>
    public Vec PagePoint(Vec normalized) => Transform.ApplyToPoint(
        new Vec(Box.X + Box.W * normalized.X, Box.Y + Box.H * normalized.Y, 1));
}

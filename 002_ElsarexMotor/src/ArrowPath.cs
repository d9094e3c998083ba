/*
 * Builds PathBuilder outlines for an arrow from its ArrowInfo. Body traces the drawn shaft as a
 * segment or a circular arc, and Handles traces the path through the two terminal handles.
 */
namespace Elsarex.Motor;

public static class ArrowPath {

	public static PathBuilder Body(ArrowInfo info) {
		PathBuilder path = new PathBuilder();
		var opts = new PathBuilder.CommandOpts(0, 0);
		switch (info.Body) {
			case ArrowBody.Straight(var a, var b): {
				path.Move(a, opts);
				path.Line(b, opts);
				break;
			}
			case ArrowBody.Arc(var arcProps): {
				path.Move(info.Start.Point, opts);
				path.CircularArc(arcProps.Radius, arcProps.LargeArcFlag != 0, arcProps.SweepFlag != 0, info.End.Point, opts);
				break;
			}
		}

		return path;
	}

	public static PathBuilder Handles(ArrowInfo info) {
		PathBuilder path = new PathBuilder();
		path.Move(info.Start.Handle);
		// A straight arrow or a missing handle arc gives a straight handle line, even when the
		// body itself is an arc.
		if (info.HandleArc is { } handleArc && !info.IsStraight) {
			path.CircularArc(
				handleArc.Radius,
				handleArc.LargeArcFlag != 0,
				handleArc.SweepFlag != 0,
				info.End.Handle
			);
		} else {
			path.Line(info.End.Handle);
		}

		return path;
	}
}

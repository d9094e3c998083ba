namespace Elsarex.Motor;

/// <summary>The outlines of geo shapes, for rendering.</summary>
public static class GeoPaths
{
    /// <summary>
    /// A closed W×H rectangle, or the closed ellipse inscribed in it, in the shape's own space.
    /// </summary>
    public static PathBuilder PathFor(GeoProps props) => props.Geo == GeoKind.Ellipse
        ? new PathBuilder()
            .Move(new Vec(props.W, props.H / 2))
            .Arc(props.W / 2, props.H / 2, false, true, 0, new Vec(0, props.H / 2))
            .Arc(props.W / 2, props.H / 2, false, true, 0, new Vec(props.W, props.H / 2))
            .Close()
        : new PathBuilder()
            .Move(new Vec(0, 0))
            .Line(new Vec(props.W, 0))
            .Line(new Vec(props.W, props.H))
            .Line(new Vec(0, props.H))
            .Close();
}

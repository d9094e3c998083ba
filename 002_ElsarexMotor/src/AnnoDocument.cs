namespace Elsarex.Motor;

/// <summary>
/// The annotation document: the shapes in z-order (bottom first), the arrow bindings, the crop and
/// the background.
/// </summary>
public sealed class AnnoDocument(ITextLayout textLayout)
{
    private List<AnnoShape> _shapes = [];
    private List<ArrowBinding> _bindings = [];

    /// <summary>
    /// A copy of the document's state. The lists are copied on the way in and out, so a snapshot
    /// never changes with the document.
    /// </summary>
    public sealed record SnapshotData(List<AnnoShape> Shapes, List<ArrowBinding> Bindings, Box? Crop, AnnoBackground? Background);

    public ITextLayout TextLayout { get; } = textLayout;

    public IReadOnlyList<AnnoShape> Shapes => _shapes;

    public Box? Crop { get; private set; }

    public AnnoBackground? Background { get; private set; }

    public AnnoShape? Shape(AnnoShapeId id) => _shapes.Find(s => s.Id == id);

    public void Add(AnnoShape shape) => _shapes.Add(shape);

    public void Update(AnnoShapeId id, Func<AnnoShape, AnnoShape> update)
    {
        int index = _shapes.FindIndex(s => s.Id == id);
        if (index >= 0)
        {
            _shapes[index] = update(_shapes[index]);
        }
    }

    /// <summary>Deletes the shapes, and every binding from or to them.</summary>
    public void Delete(IEnumerable<AnnoShapeId> ids)
    {
        var gone = ids.ToHashSet();
        _shapes.RemoveAll(s => gone.Contains(s.Id));
        _bindings.RemoveAll(b => gone.Contains(b.ArrowId) || gone.Contains(b.ToId));
    }

    public ArrowBindings ArrowBindings(AnnoShapeId arrowId) => new(
        _bindings.Find(b => b.ArrowId == arrowId && b.Terminal == ArrowTerminal.Start),
        _bindings.Find(b => b.ArrowId == arrowId && b.Terminal == ArrowTerminal.End));

    /// <summary>Replaces the binding of the same arrow and terminal, if there is one.</summary>
    public void SetBinding(ArrowBinding binding)
    {
        RemoveBinding(binding.ArrowId, binding.Terminal);
        _bindings.Add(binding);
    }

    public void RemoveBinding(AnnoShapeId arrowId, ArrowTerminal terminal) =>
        _bindings.RemoveAll(b => b.ArrowId == arrowId && b.Terminal == terminal);

    public void SetCrop(Box? crop) => Crop = crop;

    public void SetBackground(AnnoBackground? background) => Background = background;

    public SnapshotData Snapshot() => new([.. _shapes], [.. _bindings], Crop, Background);

    public void Restore(SnapshotData data)
    {
        _shapes = [.. data.Shapes];
        _bindings = [.. data.Bindings];
        Crop = data.Crop;
        Background = data.Background;
    }

    /// <summary>The shape's outline in its own space.</summary>
    public Geometry2d Geometry(AnnoShape shape) => shape.Kind switch
    {
        AnnoShapeKind.Geo { Props: var p } when p.Geo == GeoKind.Ellipse => new Ellipse2d(p.W, p.H, p.Fill != AnnoFillStyle.None),
        AnnoShapeKind.Geo { Props: var p } => new Rectangle2d(p.W, p.H, p.Fill != AnnoFillStyle.None),
        AnnoShapeKind.Text { Props: var p } => Filled(TextLayout.Measure(p)),
        AnnoShapeKind.Redaction { Props: var p } => Filled((p.W, p.H)),
        AnnoShapeKind.Highlight { Props: var p } => Filled((p.W, p.H)),
        AnnoShapeKind.Numbered { Props: var p } => new Circle2d(p.Diameter / 2, true),
        // A lone point is a dot as wide as the stroke.
        AnnoShapeKind.Draw { Props: { Points.Count: 1 } p } =>
            new Circle2d(p.StrokeWidth / 2, true, p.Points[0].X - p.StrokeWidth / 2, p.Points[0].Y - p.StrokeWidth / 2),
        AnnoShapeKind.Draw { Props: var p } => p.IsClosed ? new Polygon2d(p.Points, true) : new Polyline2d(p.Points),
        AnnoShapeKind.Arrow => ArrowEngine.GetArrowInfo(this, shape) switch
        {
            { Body: ArrowBody.Arc(var arc) } info => new Arc2d(arc.Center, info.Start.Point, info.End.Point, arc.SweepFlag, arc.LargeArcFlag),
            { Body: ArrowBody.Straight(var start, var end) } => new Edge2d(start, end),
            _ => throw new InvalidOperationException("Unknown arrow body"),
        },
        _ => throw new InvalidOperationException("Unknown shape kind"),
    };

    private static Rectangle2d Filled((double W, double H) size) => new(size.W, size.H, true);

    /// <summary>The shape's bounds on the page, or null when there is no such shape.</summary>
    public Box? PageBounds(AnnoShapeId id) => Shape(id) is { } shape
        ? Box.FromPoints(shape.PageTransform.ApplyToPoints(Geometry(shape).Bounds.Corners))
        : null;

    public Vec PointInShapeSpace(AnnoShape shape, Vec pagePoint) => shape.PageTransform.Inverse.ApplyToPoint(pagePoint);

    public ArrowInfo? ArrowInfo(AnnoShapeId id) => Shape(id) is { } shape ? ArrowEngine.GetArrowInfo(this, shape) : null;
}

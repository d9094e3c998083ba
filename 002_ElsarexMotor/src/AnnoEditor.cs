/*
 * Keeps an annotation document together with the active tool, style defaults, selection and a
 * snapshot-based undo history, and turns pointer down, move and up events into document edits.
 * PointerDown chooses an action from the current tool and usually stores an interaction record.
 * PointerMove dispatches on that record to grow, move, resize, rotate or bend shapes, and
 * PointerUp finishes the shape or selection and returns to Idle. Undoable edits call MarkUndo
 * before changing the document; resize and rotate also keep a snapshot and restore it on every
 * move, so each step applies to the state at press time rather than piling up. Viewport supplies
 * the scale and image size from which tolerances, default sizes and stroke widths are derived.
 */
namespace Elsarex.Motor;

/// The annotator: tool state, selection, pointer interaction and undo.
public sealed class AnnoEditor
{
    public AnnoEditor(ITextLayout textLayout)
    {
        // The layout is handed to the document, and all later text measurement goes through
        // Document.TextLayout.
        Document = new AnnoDocument(textLayout);
    }

    public AnnoDocument Document { get; }

    /// <summary>
    /// Read on every call by the coordinate conversions, the hit tolerance and the size defaults,
    /// so a changed zoom or image takes effect immediately.
    /// </summary>
    public AnnoViewport Viewport { get; set; }

    private AnnotationTool _tool = AnnotationTool.Rectangle;

    public AnnotationTool Tool
    {
        get => _tool;
        set
        {
            // Assigning the current tool again is a no-op: editing is not stopped and ToolChanged
            // does not fire.
            if (_tool == value)
            {
                return;
            }
            _tool = value;
            // _tool already holds the new value here, so keepTool stops StopEditingText from
            // replacing a just-chosen Text tool with Select.
            StopEditingText(keepTool: true);
            if (_tool != AnnotationTool.Select)
            {
                // Any tool other than Select starts with an empty selection; switching to Select
                // keeps the current selection.
                SelectedIds.Clear();
            }
            ToolChanged?.Invoke();
        }
    }

    public event Action? ToolChanged;

    // Current style for new shapes.
    public AnnotationSwatch CurrentSwatch { get; set; } = Swatches.Red;
    /// <summary>
    /// A slider value, not a page width: PageStrokeWidth converts it when a shape is created.
    /// </summary>
    public double CurrentStrokeWidth { get; set; } = 4;
    /// <summary>
    /// Density given to new pixelate and blur redactions in BeginBoxShape.
    /// </summary>
    public double CurrentRedactionDensity { get; set; } = 0.55;
    public double CurrentTextFontSize { get; set; } = 48;
    /// <summary>
    /// Null means CreateText falls back to AnnoFontFamily.Pro.
    /// </summary>
    public AnnoFontFamily? CurrentFontFamily { get; set; }
    public bool CurrentTextIsBold { get; set; } = true;
    public bool CurrentTextIsItalic { get; set; }
    public bool CurrentTextIsUnderline { get; set; }
    public TextAlign CurrentTextAlign { get; set; }
    public Arrowhead CurrentArrowheadStart { get; set; }
    public Arrowhead CurrentArrowheadEnd { get; set; } = Arrowhead.Arrow;
    public DashStyle CurrentDash { get; set; } = DashStyle.Solid;

    // Selection.
    public HashSet<AnnoShapeId> SelectedIds { get; set; } = new();
    /// <summary>
    /// Id of the text shape being edited, or null; StartEditingText and StopEditingText keep it and
    /// OnEditingTextChanged in step.
    /// </summary>
    public AnnoShapeId? EditingTextId { get; set; }
    /// <summary>
    /// Receives the id when editing starts and null when it stops.
    /// </summary>
    public Action<AnnoShapeId?>? OnEditingTextChanged { get; set; }

    /// Bounds that moved and resized shapes are kept inside.
    public Box? PageLimits { get; set; }

    /// <summary>
    /// The gesture in progress; PointerMove and PointerUp switch on its runtime type, and PointerUp
    /// always resets it to Idle.
    /// </summary>
    public AnnoInteraction Interaction { get; private set; } = new AnnoInteraction.Idle();

    /// <summary>
    /// Rubber-band rectangle in page space while Brushing; PointerUp sets it back to null.
    /// </summary>
    public Box? Brush { get; private set; }
    /// <summary>
    /// Shape an arrow terminal is currently bound to during a drag, so the view can mark it;
    /// cleared when no target is found and on pointer up.
    /// </summary>
    public AnnoShapeId? HintedBindingId { get; private set; }

    /// Called after each mutation so the UI can refresh.
    public Action? OnChange { get; set; }

    public void NotifyChanged() => OnChange?.Invoke();

    public void SetInteraction(AnnoInteraction interaction) => Interaction = interaction;

    public void SetBrush(Box? brush) => Brush = brush;

    public void SetHintedBinding(AnnoShapeId? id) => HintedBindingId = id;

    // ------- Measurement -------

    public Vec PageToScreen(Vec p)
    {
        // Screen = frame offset + page × scale. Example: scale 2, FrameX 10, page x 5 gives screen
        // x 20.
        var scale = Viewport.Scale;
        return new Vec(Viewport.FrameX + p.X * scale, Viewport.FrameY + p.Y * scale, 1);
    }

    public Vec ScreenToPage(Vec p)
    {
        var scale = Viewport.Scale;
        // Inverse of PageToScreen: screen x 20 with the same frame gives (20 − 10) / 2 = 5. A zero
        // scale returns the point unchanged instead of dividing by zero.
        return scale == 0 ? p : new Vec((p.X - Viewport.FrameX) / scale, (p.Y - Viewport.FrameY) / scale, 1);
    }

    public double PageDistanceForScreen(double distance)
    {
        var scale = Viewport.Scale;
        // Turns a screen length into page units, so a fixed pixel tolerance stays the same on
        // screen at any zoom. Example: scale 0.5 turns 8 pixels into 16 page units.
        return scale == 0 ? distance : distance / scale;
    }

    // ------- Document mutation -------

    /// Replaces the document, clearing the selection, the interaction and the
    /// undo history.
    public void ReplaceDocument(
        IEnumerable<AnnoShape> shapes,
        IEnumerable<ArrowBinding>? bindings = null,
        Box? crop = null,
        AnnoBackground? background = null)
    {
        // Null bindings become an empty list; shapes and bindings are copied into new lists before
        // the restore.
        Document.Restore(new AnnoDocument.SnapshotData(shapes.ToList(), (bindings ?? []).ToList(), crop, background));
        SelectedIds.Clear();
        EditingTextId = null;
        Interaction = new AnnoInteraction.Idle();
        // Both stacks are emptied so Undo cannot restore shapes from the document that was just
        // replaced.
        _undoStack.Clear();
        _redoStack.Clear();
        NotifyChanged();
    }

    public IReadOnlyList<AnnoShape> Shapes => Document.Shapes;

    public void SetCrop(Box? crop)
    {
        // An unchanged crop returns early, so no empty history item is added.
        if (Document.Crop == crop)
        {
            return;
        }
        MarkUndo();
        Document.SetCrop(crop);
        NotifyChanged();
    }

    /// Consecutive coalesced background edits update the current history item
    /// instead of filling the history with every chosen colour.
    private bool _coalescingBackground;

    public void SetBackground(AnnoBackground? background, bool coalesce = false)
    {
        // A disabled background is stored as null, so a disabled value and no background compare
        // equal and make no history item.
        AnnoBackground? normalized = background is { IsEnabled: true } ? background : null;
        var changed = Document.Background != normalized;
        if (!changed)
        {
            return;
        }
        // A changed value must be reversible even while dragging a slider. The
        // flag therefore controls only mark granularity, not persistence of the
        // current visible state.
        if (!coalesce || !_coalescingBackground)
        {
            // The first call of a coalesced run marks, because the flag is still false; later
            // coalesced calls skip the mark. A non-coalesced call always marks and resets the flag
            // below.
            MarkUndo();
        }
        _coalescingBackground = coalesce;
        Document.SetBackground(normalized);
        NotifyChanged();
    }

    /// Call when a background adjustment deliberately ends, so the next slider
    /// use becomes one new history item.
    public void EndBackgroundChange() => _coalescingBackground = false;

    /// <summary>
    /// Each entry is a full document snapshot; MarkUndo keeps at most 200 undo entries.
    /// </summary>
    private readonly List<AnnoDocument.SnapshotData> _undoStack = new();
    private readonly List<AnnoDocument.SnapshotData> _redoStack = new();

    public void MarkUndo()
    {
        // The snapshot is taken before the caller changes the document, so it holds the state to
        // return to.
        _undoStack.Add(Document.Snapshot());
        // Past 200 entries the oldest is dropped, so the earliest edits can no longer be undone.
        if (_undoStack.Count > 200)
        {
            _undoStack.RemoveAt(0);
        }
        // Any new edit discards the redo branch.
        _redoStack.Clear();
    }

    public void Undo()
    {
        if (_undoStack.Count == 0)
        {
            return;
        }
        var previous = _undoStack[^1];
        _undoStack.RemoveAt(_undoStack.Count - 1);
        // The current state goes to the redo stack so Redo can return to it.
        _redoStack.Add(Document.Snapshot());
        Document.Restore(previous);
        // The selection is rebuilt as a new set that keeps only ids still present after the
        // restore.
        SelectedIds = SelectedIds.Where(id => Document.Shape(id) is not null).ToHashSet();
        // StopEditingText may delete the edited text if it is empty in the restored state.
        StopEditingText();
        NotifyChanged();
    }

    public void Redo()
    {
        if (_redoStack.Count == 0)
        {
            return;
        }
        var next = _redoStack[^1];
        _redoStack.RemoveAt(_redoStack.Count - 1);
        // Mirrors Undo: the current state is pushed back onto the undo stack before moving
        // forward.
        _undoStack.Add(Document.Snapshot());
        Document.Restore(next);
        SelectedIds = SelectedIds.Where(id => Document.Shape(id) is not null).ToHashSet();
        StopEditingText();
        NotifyChanged();
    }

    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;

    // ------- Selection -------

    public List<AnnoShape> SelectedShapes =>
        Document.Shapes.Where(s => SelectedIds.Contains(s.Id)).ToList();

    /// <summary>
    /// One selected shape yields its own local bounds with its page transform, so the frame rotates
    /// with the shape. Several shapes yield the axis-aligned union of their page bounds with the
    /// identity transform. The result is null when nothing is selected or no page bounds exist.
    /// </summary>
    public AnnoSelectionBounds? SelectionBounds
    {
        get
        {
            var shapes = SelectedShapes;
            if (shapes.Count == 0)
            {
                return null;
            }
            if (shapes.Count == 1)
            {
                var shape = shapes[0];
                return new AnnoSelectionBounds(Document.Geometry(shape).Bounds, shape.PageTransform);
            }
            // PageBounds can give null, and OfType<Box> drops those before the union is taken.
            var boxes = shapes.Select(s => Document.PageBounds(s.Id)).OfType<Box>().ToList();
            return boxes.Count == 0 ? null : new AnnoSelectionBounds(Box.Common(boxes), Mat.Identity);
        }
    }

    // ------- Hit testing -------

    public AnnoShape? HitShape(Vec pagePoint)
    {
        // The tolerance is 8 screen pixels expressed in page units, but never below 4 page units.
        var tolerance = Math.Max(4, PageDistanceForScreen(8));
        // Walks from the last shape to the first, so the shape drawn on top wins.
        for (var i = Document.Shapes.Count - 1; i >= 0; i--)
        {
            var shape = Document.Shapes[i];
            // The page point is moved into the shape's local space, so the geometry test ignores
            // the shape's position and rotation.
            var localPoint = Document.PointInShapeSpace(shape, pagePoint);
            var geometry = Document.Geometry(shape);
            if (geometry.HitTestPoint(localPoint, tolerance, shape.IsFilled))
            {
                return shape;
            }
        }
        return null;
    }

    public List<AnnoShape> ShapesIn(Box box)
    {
        // The box corners are mapped into each shape's local space by the inverse page transform,
        // so a rotated shape is tested against the transformed polygon.
        var polygon = box.Corners;
        return Document.Shapes.Where(shape =>
        {
            var localPolygon = shape.PageTransform.Inverse.ApplyToPoints(polygon);
            var geometry = Document.Geometry(shape);
            return geometry.OverlapsPolygon(localPolygon);
        }).ToList();
    }

    public void AddShapes(IEnumerable<AnnoShape> shapes)
    {
        // Materialised once because the list is walked twice, once to add and once to build the
        // selection.
        var shapeList = shapes.ToList();
        if (shapeList.Count == 0)
        {
            return;
        }
        // A single mark covers every added shape, so one Undo removes all of them.
        MarkUndo();
        foreach (var shape in shapeList)
        {
            Document.Add(shape);
        }
        // Switching to Select leaves the selection alone, because the setter clears it only for
        // other tools.
        Tool = AnnotationTool.Select;
        SelectedIds = shapeList.Select(s => s.Id).ToHashSet();
        NotifyChanged();
    }

    public void SelectAll()
    {
        SelectedIds = Document.Shapes.Select(s => s.Id).ToHashSet();
        Tool = AnnotationTool.Select;
        NotifyChanged();
    }

    public void DeleteSelected()
    {
        if (SelectedIds.Count == 0)
        {
            return;
        }
        MarkUndo();
        // One mark covers the whole deletion; the selection and any text editing are reset
        // afterwards.
        Document.Delete(SelectedIds);
        SelectedIds.Clear();
        StopEditingText();
        NotifyChanged();
    }

    public void NudgeSelected(double dx, double dy)
    {
        if (SelectedIds.Count == 0)
        {
            return;
        }
        // Stop at the limits instead of letting the selection escape.
        var dxClamped = dx;
        var dyClamped = dy;
        // The clamp uses the union of the selection's page bounds, so the group moves as one.
        if (PageLimits is { } limits)
        {
            var boxes = SelectedIds.Select(id => Document.PageBounds(id)).OfType<Box>().ToList();
            if (boxes.Count > 0)
            {
                var bounds = Box.Common(boxes);
                // dx is held in [limits.MinX − bounds.MinX, limits.MaxX − bounds.MaxX]. Example:
                // bounds MinX 5, limits MinX 0 and dx −10 give −5. If the selection is wider than
                // the limits, the outer Max wins.
                dxClamped = Math.Max(limits.MinX - bounds.MinX, Math.Min(dxClamped, limits.MaxX - bounds.MaxX));
                dyClamped = Math.Max(limits.MinY - bounds.MinY, Math.Min(dyClamped, limits.MaxY - bounds.MaxY));
            }
        }
        // A nudge clamped to nothing adds no history item.
        if (dxClamped == 0 && dyClamped == 0)
        {
            return;
        }
        MarkUndo();
        // Every selected shape moves by the same clamped delta.
        foreach (var id in SelectedIds.ToList())
        {
            Document.Update(id, shape => shape with { X = shape.X + dxClamped, Y = shape.Y + dyClamped });
        }
        NotifyChanged();
    }

    // ------- Handles -------

    public AnnoSelectionHandle? HandleAt(Vec screenPoint)
    {
        // With no selection there are no handles.
        if (SelectionBounds is not { } bounds)
        {
            return null;
        }
        // A single selected arrow gets only start, middle and end handles. If none of them is
        // within 9 pixels, the result is null and no resize or rotate handle is offered.
        if (SelectedIds.Count == 1)
        {
            var shape = SelectedShapes.FirstOrDefault();
            if (shape is not null && shape.IsArrow && Document.ArrowInfo(shape.Id) is { } info)
            {
                var pageTransform = shape.PageTransform;
                var arrowHandles = new[]
                {
                    (new AnnoSelectionHandle(HandleKind.ArrowStart, 0), info.Start.Handle),
                    (new AnnoSelectionHandle(HandleKind.ArrowMiddle, 0), info.Middle),
                    (new AnnoSelectionHandle(HandleKind.ArrowEnd, 0), info.End.Handle),
                };
                foreach (var (handle, point) in arrowHandles)
                {
                    // Handle points are in the arrow's local space, so they are mapped to page and
                    // then to screen before the 9-pixel test.
                    if (Vec.Dist(PageToScreen(pageTransform.ApplyToPoint(point)), screenPoint) <= 9)
                    {
                        return handle;
                    }
                }
                return null;
            }
        }

        // The eight resize handles sit at normalised positions on the selection box, from (0,0)
        // top-left to (1,1) bottom-right. They are tested in this order, and the first within 9
        // screen pixels wins.
        var handles = new (HandleKind Kind, Vec Anchor)[]
        {
            (HandleKind.TopLeft, new Vec(0, 0, 1)),
            (HandleKind.Top, new Vec(0.5, 0, 1)),
            (HandleKind.TopRight, new Vec(1, 0, 1)),
            (HandleKind.Right, new Vec(1, 0.5, 1)),
            (HandleKind.BottomRight, new Vec(1, 1, 1)),
            (HandleKind.Bottom, new Vec(0.5, 1, 1)),
            (HandleKind.BottomLeft, new Vec(0, 1, 1)),
            (HandleKind.Left, new Vec(0, 0.5, 1)),
        };
        foreach (var (kind, anchor) in handles)
        {
            var point = PageToScreen(bounds.PagePoint(anchor));
            if (Vec.Dist(point, screenPoint) <= 9)
            {
                return new AnnoSelectionHandle(kind, 0);
            }
        }

        // Corner order here is top-left, top-right, bottom-right, bottom-left, and the returned
        // Rotate index is the position in this array.
        Vec[] corners =
        [
            new(0, 0, 1), new(1, 0, 1), new(1, 1, 1), new(0, 1, 1),
        ];
        var center = PageToScreen(bounds.PageCenter);
        for (var i = 0; i < corners.Length; i++)
        {
            var point = PageToScreen(bounds.PagePoint(corners[i]));
            var outward = Vec.Sub(point, center).Uni;
            // Each rotate handle sits 14 screen pixels beyond its corner, along the line from the
            // box centre. Example: corner (100,0) and centre (50,50) give roughly (109.9,−9.9).
            var rotatePoint = Vec.Add(point, Vec.Mul(outward, 14));
            if (Vec.Dist(rotatePoint, screenPoint) <= 9)
            {
                return new AnnoSelectionHandle(HandleKind.Rotate, i);
            }
        }
        return null;
    }

    // ------- Style -------

    public double PageStrokeWidth(double sliderValue)
    {
        // The slider is scaled to a 900-unit image side: page width = slider × larger side / 900,
        // at least 1. Example: slider 4 on an 1800-pixel image gives 8. Without an image size the
        // slider value is used as is.
        var imageSize = Math.Max(Viewport.ImageWidth, Viewport.ImageHeight);
        return imageSize <= 0 ? sliderValue : Math.Max(1, sliderValue * imageSize / 900);
    }

    public double SliderStrokeWidth(double pageWidth)
    {
        var imageSize = Math.Max(Viewport.ImageWidth, Viewport.ImageHeight);
        // Inverse of PageStrokeWidth without the floor of 1: page width 8 on an 1800-pixel image
        // gives slider 4.
        return imageSize <= 0 ? pageWidth : pageWidth * 900 / imageSize;
    }

    public void ApplyStyleToSelection(Func<AnnoShape, AnnoShape> apply)
    {
        if (SelectedIds.Count == 0)
        {
            return;
        }
        // One mark for the whole selection, then apply is run on each selected shape through
        // Document.Update.
        MarkUndo();
        foreach (var id in SelectedIds.ToList())
        {
            Document.Update(id, apply);
        }
        NotifyChanged();
    }

    // ------- Pointer interaction -------

    public void PointerDown(PointerInfo pointer)
    {
        // A press that does not land on the text being edited ends editing before the tool acts.
        if (EditingTextId is { } editingId)
        {
            var shape = HitShape(pointer.PagePoint);
            if (shape?.Id != editingId)
            {
                StopEditingText();
            }
        }

        // Select, Freehand, the box tools, Line and Arrow start interactions that PointerMove
        // continues; Text and NumberedCircle create their shape at once.
        switch (Tool)
        {
            case AnnotationTool.Select:
                BeginSelectInteraction(pointer);
                break;
            case AnnotationTool.Freehand:
                BeginDrawing(pointer);
                break;
            case AnnotationTool.Text:
                // With the Text tool, pressing an existing text shape edits it; a press anywhere
                // else creates a new one.
                if (HitShape(pointer.PagePoint) is { } existing && existing.IsText)
                {
                    StartEditingText(existing.Id);
                }
                else
                {
                    CreateText(pointer.PagePoint);
                }
                break;
            case AnnotationTool.Rectangle:
            case AnnotationTool.FilledRectangle:
            case AnnotationTool.Ellipse:
            case AnnotationTool.Highlight:
            case AnnotationTool.Pixelate:
            case AnnotationTool.Blur:
                BeginBoxShape(pointer);
                break;
            case AnnotationTool.NumberedCircle:
                CreateNumberedCircle(pointer.PagePoint);
                break;
            case AnnotationTool.Line:
            case AnnotationTool.Arrow:
                BeginArrow(pointer);
                break;
        }
        NotifyChanged();
    }

    private void BeginSelectInteraction(PointerInfo pointer)
    {
        // Handles come before shapes, so a handle drawn over another shape is still grabbed.
        if (HandleAt(pointer.ScreenPoint) is { } handle && SelectionBounds is { } bounds)
        {
            switch (handle.Kind)
            {
                case HandleKind.Rotate:
                    // Rotation keeps the centre, the pointer's starting angle and a snapshot;
                    // Rotate restores that snapshot on every move.
                    MarkUndo();
                    var center = bounds.PageCenter;
                    SetInteraction(new AnnoInteraction.Rotating(center, Vec.Angle(center, pointer.PagePoint), Document.Snapshot()));
                    break;
                case HandleKind.ArrowStart:
                case HandleKind.ArrowMiddle:
                case HandleKind.ArrowEnd:
                    // Arrow handles come from HandleAt only when exactly one arrow is selected, so
                    // the first selected shape is that arrow.
                    if (SelectedShapes.FirstOrDefault() is not { } arrow)
                    {
                        break;
                    }
                    MarkUndo();
                    SetInteraction(new AnnoInteraction.DraggingArrowHandle(arrow.Id, handle));
                    break;
                default:
                    MarkUndo();
                    // Resizing keeps the handle, the bounds and a snapshot from press time; Resize
                    // restores the snapshot before each scale.
                    SetInteraction(new AnnoInteraction.Resizing(handle, bounds, Document.Snapshot()));
                    break;
            }
            return;
        }
        if (HitShape(pointer.PagePoint) is { } shape)
        {
            // Shift toggles the shape: Remove returns false when the id was absent, and then it is
            // added.
            if (pointer.Shift)
            {
                if (!SelectedIds.Remove(shape.Id))
                {
                    SelectedIds.Add(shape.Id);
                }
            }
            else if (!SelectedIds.Contains(shape.Id))
            {
                // A plain press on an unselected shape replaces the selection. A press on a shape
                // that is already selected keeps a multi-selection so the whole group can be
                // dragged.
                SelectedIds = [shape.Id];
            }
            // If Shift toggled off the last selected shape, there is nothing to move.
            if (SelectedIds.Count == 0)
            {
                return;
            }
            MarkUndo();
            // Translating records the press point and each selected shape's start position, and
            // Translate adds the pointer delta to those.
            SetInteraction(new AnnoInteraction.Translating(pointer.PagePoint, InitialPositions()));
            return;
        }

        // Grabbing inside the selection border means "move it", even when no
        // shape lies under the pointer.
        if (CanDragSelectionBackground && SelectionBounds is { } selectionBounds
            && MathUtils.PointInPolygon(pointer.PagePoint, selectionBounds.PageCorners))
        {
            MarkUndo();
            SetInteraction(new AnnoInteraction.Translating(pointer.PagePoint, InitialPositions()));
            return;
        }

        // Pressing empty space without Shift clears the selection. With Shift it is kept, so
        // PointerUp can add the brushed shapes to it.
        if (!pointer.Shift)
        {
            SelectedIds.Clear();
        }
        SetInteraction(new AnnoInteraction.Brushing(pointer.PagePoint));
        // The brush starts as a zero-size box at the press point.
        SetBrush(new Box(pointer.PagePoint.X, pointer.PagePoint.Y, 0, 0));
    }

    /// <summary>
    /// Maps each selected id that still exists to its X/Y at press time.
    /// </summary>
    private Dictionary<AnnoShapeId, Vec> InitialPositions()
    {
        var result = new Dictionary<AnnoShapeId, Vec>();
        foreach (var id in SelectedIds)
        {
            if (Document.Shape(id) is { } shape)
            {
                result[id] = new Vec(shape.X, shape.Y, 1);
            }
        }
        return result;
    }

    /// <summary>
    /// True for a multi-selection or a single non-arrow shape. A lone arrow cannot be dragged by
    /// the empty area of its box.
    /// </summary>
    private bool CanDragSelectionBackground
    {
        get
        {
            if (SelectedIds.Count == 0)
            {
                return false;
            }
            if (SelectedIds.Count > 1)
            {
                return true;
            }
            var shape = SelectedShapes.FirstOrDefault();
            return shape is not null && !shape.IsArrow;
        }
    }

    private void BeginDrawing(PointerInfo pointer)
    {
        // The freehand shape is added at once; PointerUp deletes it again if it ends with fewer
        // than 2 points.
        MarkUndo();
        // The first point sits at the local origin because the shape is placed at the press point.
        // Z holds pen pressure, and non-pen input uses 0.5.
        var props = new DrawProps
        {
            Swatch = CurrentSwatch,
            StrokeWidth = PageStrokeWidth(CurrentStrokeWidth),
            IsPen = pointer.IsPen,
            Points = [new Vec(0, 0, pointer.IsPen ? pointer.Pressure : 0.5)],
        };
        var shape = new AnnoShape
        {
            X = pointer.PagePoint.X,
            Y = pointer.PagePoint.Y,
            Kind = new AnnoShapeKind.Draw(props),
        };
        Document.Add(shape);
        SetInteraction(new AnnoInteraction.Drawing(shape.Id, pointer.PagePoint));
    }

    private void BeginBoxShape(PointerInfo pointer)
    {
        MarkUndo();
        // Rectangle, FilledRectangle and Ellipse make geo shapes, Highlight makes a highlight, and
        // every other box tool makes a blur or pixelate redaction. Each starts at 1×1 and is grown
        // by ResizeBoxWhileCreating.
        AnnoShapeKind kind = Tool switch
        {
            AnnotationTool.Rectangle or AnnotationTool.FilledRectangle or AnnotationTool.Ellipse => new AnnoShapeKind.Geo(new GeoProps
            {
                Geo = Tool == AnnotationTool.Ellipse ? GeoKind.Ellipse : GeoKind.Rectangle,
                Fill = Tool == AnnotationTool.FilledRectangle ? AnnoFillStyle.Solid : AnnoFillStyle.None,
                Swatch = CurrentSwatch,
                StrokeWidth = PageStrokeWidth(CurrentStrokeWidth),
                Dash = CurrentDash,
                W = 1,
                H = 1,
            }),
            AnnotationTool.Highlight => new AnnoShapeKind.Highlight(new HighlightProps { W = 1, H = 1 }),
            _ => new AnnoShapeKind.Redaction(new RedactionProps
            {
                Kind = Tool == AnnotationTool.Blur ? RedactionKind.Blur : RedactionKind.Pixelate,
                Density = CurrentRedactionDensity,
                W = 1,
                H = 1,
            }),
        };
        var shape = new AnnoShape
        {
            X = pointer.PagePoint.X,
            Y = pointer.PagePoint.Y,
            Kind = kind,
        };
        Document.Add(shape);
        SetInteraction(new AnnoInteraction.CreatingGeo(shape.Id, pointer.PagePoint));
    }

    private void BeginArrow(PointerInfo pointer)
    {
        // Start and end both begin at the local origin on the press point. The Line tool forces
        // both arrowheads off whatever the current defaults are.
        MarkUndo();
        var props = new ArrowProps
        {
            Swatch = CurrentSwatch,
            StrokeWidth = PageStrokeWidth(CurrentStrokeWidth),
            ArrowheadStart = Tool == AnnotationTool.Line ? Arrowhead.None : CurrentArrowheadStart,
            ArrowheadEnd = Tool == AnnotationTool.Line ? Arrowhead.None : CurrentArrowheadEnd,
            Dash = CurrentDash,
            Start = new Vec(0, 0, 1),
            End = new Vec(0, 0, 1),
        };
        var shape = new AnnoShape
        {
            X = pointer.PagePoint.X,
            Y = pointer.PagePoint.Y,
            Kind = new AnnoShapeKind.Arrow(props),
        };
        Document.Add(shape);
        // The start terminal binds to a shape under the press point if there is one; Alt sets the
        // binding as precise.
        BindTerminal(shape.Id, ArrowTerminal.Start, pointer.PagePoint, pointer.Alt);
        SetInteraction(new AnnoInteraction.CreatingArrow(shape.Id));
    }

    public void CreateNumberedCircle(Vec pagePoint)
    {
        MarkUndo();
        // The diameter is 3.9% of the larger image side, but at least 24. Example: a 2000-pixel
        // image gives 78.
        var diameter = Math.Max(24, Math.Max(Viewport.ImageWidth, Viewport.ImageHeight) * 0.039);
        var props = new NumberedProps { Swatch = CurrentSwatch, Value = NextNumberedValue, Diameter = diameter };
        // The circle is centred on the click by subtracting the radius from both coordinates.
        var shape = new AnnoShape
        {
            X = pagePoint.X - diameter / 2,
            Y = pagePoint.Y - diameter / 2,
            Kind = new AnnoShapeKind.Numbered(props),
        };
        Document.Add(shape);
        // The new circle becomes the only selection and no drag follows, so the interaction stays
        // Idle.
        SelectedIds = [shape.Id];
        SetInteraction(new AnnoInteraction.Idle());
    }

    /// <summary>
    /// Max over nullable values gives null when no numbered circle exists, which yields 1.
    /// Otherwise the highest value plus one is used: values 1 and 3 give 4, so gaps are not
    /// refilled.
    /// </summary>
    public int NextNumberedValue =>
        Document.Shapes.Select(s => s.NumberedProps?.Value).Where(v => v.HasValue).Max() is { } max
            ? max + 1
            : 1;

    public void PointerMove(PointerInfo pointer)
    {
        switch (Interaction)
        {
            // Without a gesture the move changes nothing and sends no change notification.
            case AnnoInteraction.Idle:
                return;
            case AnnoInteraction.Drawing drawing:
                AppendDrawPoint(drawing.Id, drawing.Origin, pointer);
                break;
            case AnnoInteraction.CreatingGeo creating:
                ResizeBoxWhileCreating(creating.Id, creating.Origin, pointer);
                break;
            case AnnoInteraction.CreatingArrow creating:
                UpdateArrowEnd(creating.Id, pointer);
                break;
            case AnnoInteraction.Brushing brushing:
                SetBrush(Box.FromPoints([brushing.Origin, pointer.PagePoint]));
                break;
            case AnnoInteraction.Translating translating:
                Translate(translating.Origin, translating.Initial, pointer);
                break;
            case AnnoInteraction.Resizing resizing:
                // Resize and arrow-handle drags use a pointer pinned to the page limits. Translate
                // clamps its own delta, and drawing and creation are not limited.
                Resize(resizing.Handle, resizing.Bounds, resizing.Initial, Limited(pointer));
                break;
            case AnnoInteraction.Rotating rotating:
                Rotate(rotating.Center, rotating.StartAngle, rotating.Initial, pointer);
                break;
            case AnnoInteraction.DraggingArrowHandle dragging:
                DragArrowHandle(dragging.Id, dragging.Handle, Limited(pointer));
                break;
        }
        NotifyChanged();
    }

    /// Pins the pointer's page point inside the page limits, for handle
    /// drags that compute a delta off an absolute pointer position.
    private PointerInfo Limited(PointerInfo pointer)
    {
        // Without page limits the pointer is used unchanged.
        if (PageLimits is not { } limits)
        {
            return pointer;
        }
        // PointerInfo is a struct, so this changes only the parameter copy.
        pointer.PagePoint = new Vec(
            Math.Min(Math.Max(pointer.PagePoint.X, limits.MinX), limits.MaxX),
            Math.Min(Math.Max(pointer.PagePoint.Y, limits.MinY), limits.MaxY),
            1);
        return pointer;
    }

    public void PointerUp(PointerInfo pointer)
    {
        switch (Interaction)
        {
            case AnnoInteraction.Idle:
                break;
            // Finishing a stroke marks it complete. It is also marked closed when it has more than
            // 3 points and its last point is within twice the stroke width of the first.
            case AnnoInteraction.Drawing drawing:
                Document.Update(drawing.Id, shape =>
                {
                    if (shape.Kind is not AnnoShapeKind.Draw { Props: var props })
                    {
                        return shape;
                    }
                    var isClosed = props.IsClosed;
                    if (props.Points.Count > 3)
                    {
                        if (Vec.DistMin(props.Points[0], props.Points[^1], props.StrokeWidth * 2))
                        {
                            isClosed = true;
                        }
                    }
                    return shape with { Kind = new AnnoShapeKind.Draw(props with { IsComplete = true, IsClosed = isClosed }) };
                });
                // Rebased after completion, so the stroke's first point ends up at the local
                // origin.
                NormalizeDrawOrigin(drawing.Id);
                // A stroke with fewer than 2 points, such as a press without movement, is removed.
                if (Document.Shape(drawing.Id) is { } finishedShape && (finishedShape.DrawProps?.Points.Count ?? 0) < 2)
                {
                    Document.Delete([drawing.Id]);
                }
                break;
            case AnnoInteraction.CreatingGeo creating:
                // A box of at most 2×2, typically from a click without a drag, gets a default
                // square of 8% of the larger image side, at least 48. Example: a 1000-pixel image
                // gives 80.
                if (Document.Shape(creating.Id) is { } createdShape
                    && BoxSizeOf(createdShape) is { } size
                    && size.W <= 2 && size.H <= 2)
                {
                    var side = Math.Max(48, Math.Max(Viewport.ImageWidth, Viewport.ImageHeight) * 0.08);
                    SetBoxSize(creating.Id, side, side);
                }
                // Creation ends with the new shape selected and the tool back on Select.
                SelectedIds = [creating.Id];
                Tool = AnnotationTool.Select;
                break;
            case AnnoInteraction.CreatingArrow creating:
                // An arrow whose ends are within 4 local units of each other, as from a click
                // without a drag, is deleted instead of selected.
                if (Document.Shape(creating.Id) is { } arrowShape
                    && arrowShape.ArrowProps is { } arrowProps
                    && Vec.DistMin(arrowProps.Start, arrowProps.End, 4))
                {
                    Document.Delete([creating.Id]);
                }
                else
                {
                    SelectedIds = [creating.Id];
                    Tool = AnnotationTool.Select;
                }
                break;
            case AnnoInteraction.Brushing brushing:
                // The final box is rebuilt from the release point rather than read from Brush.
                var brushBox = Box.FromPoints([brushing.Origin, pointer.PagePoint]);
                var picked = ShapesIn(brushBox).Select(s => s.Id);
                // Shift adds the brushed shapes to the current selection; without it they replace
                // the selection.
                if (pointer.Shift)
                {
                    SelectedIds.UnionWith(picked);
                }
                else
                {
                    SelectedIds = picked.ToHashSet();
                }
                break;
        }
        // Every gesture ends here in Idle with no brush and no binding hint.
        SetInteraction(new AnnoInteraction.Idle());
        SetBrush(null);
        SetHintedBinding(null);
        NotifyChanged();
    }

    private void AppendDrawPoint(AnnoShapeId id, Vec origin, PointerInfo pointer)
    {
        Document.Update(id, shape =>
        {
            if (shape.Kind is not AnnoShapeKind.Draw { Props: var props })
            {
                return shape;
            }
            // Points are stored relative to the press point, not the shape's current X/Y;
            // NormalizeDrawOrigin rebases them when the stroke ends.
            var local = new Vec(pointer.PagePoint.X - origin.X, pointer.PagePoint.Y - origin.Y,
                pointer.IsPen ? pointer.Pressure : 0.5);
            // A point within 0.5 of the previous one is dropped to keep the stroke from collecting
            // near-duplicate points.
            if (props.Points.Count > 0 && Vec.DistMin(props.Points[^1], local, 0.5))
            {
                return shape;
            }
            return shape with
            {
                Kind = new AnnoShapeKind.Draw(props with
                {
                    Points = [.. props.Points, local],
                }),
            };
        });
    }

    private void NormalizeDrawOrigin(AnnoShapeId id)
    {
        Document.Update(id, shape =>
        {
            if (shape.Kind is not AnnoShapeKind.Draw { Props: var props } || props.Points.Count == 0)
            {
                return shape;
            }
            var first = props.Points[0];
            // A stroke whose first point is already at the origin is left unchanged.
            if (first.X == 0 && first.Y == 0)
            {
                return shape;
            }
            // The shape moves by the first point and every point shifts back by the same amount,
            // so nothing moves on the page. Example: first (3,4) with X 10 gives X 13, and point
            // (5,6) becomes (2,2).
            return shape with
            {
                X = shape.X + first.X,
                Y = shape.Y + first.Y,
                Kind = new AnnoShapeKind.Draw(props with
                {
                    Points = props.Points.Select(p => new Vec(p.X - first.X, p.Y - first.Y, p.Z)).ToList(),
                }),
            };
        });
    }

    /// <summary>
    /// Width and height for the three box kinds; null for every other kind.
    /// </summary>
    private static (double W, double H)? BoxSizeOf(AnnoShape shape) => shape.Kind switch
    {
        AnnoShapeKind.Geo { Props: var p } => (p.W, p.H),
        AnnoShapeKind.Redaction { Props: var p } => (p.W, p.H),
        AnnoShapeKind.Highlight { Props: var p } => (p.W, p.H),
        _ => null,
    };

    private void SetBoxSize(AnnoShapeId id, double width, double height)
    {
        // Sizes are floored to 1 so a box never collapses to zero.
        var w = Math.Max(1, width);
        var h = Math.Max(1, height);
        Document.Update(id, shape => shape.Kind switch
        {
            AnnoShapeKind.Geo { Props: var p } => shape with { Kind = new AnnoShapeKind.Geo(p with { W = w, H = h }) },
            AnnoShapeKind.Redaction { Props: var p } => shape with { Kind = new AnnoShapeKind.Redaction(p with { W = w, H = h }) },
            AnnoShapeKind.Highlight { Props: var p } => shape with { Kind = new AnnoShapeKind.Highlight(p with { W = w, H = h }) },
            _ => shape,
        });
    }

    private void ResizeBoxWhileCreating(AnnoShapeId id, Vec origin, PointerInfo pointer)
    {
        // The box spans from origin to pointer in any direction, using the smaller corner and
        // absolute sizes. Example: origin (10,10) and pointer (4,20) give corner (4,10) and size
        // 6×10.
        var minX = Math.Min(origin.X, pointer.PagePoint.X);
        var minY = Math.Min(origin.Y, pointer.PagePoint.Y);
        var width = Math.Abs(pointer.PagePoint.X - origin.X);
        var height = Math.Abs(pointer.PagePoint.Y - origin.Y);
        // Shift makes a square with the larger side, grown from the origin toward the pointer.
        // With the example above, side 10 gives corner (0,10).
        if (pointer.Shift)
        {
            var side = Math.Max(width, height);
            minX = pointer.PagePoint.X < origin.X ? origin.X - side : origin.X;
            minY = pointer.PagePoint.Y < origin.Y ? origin.Y - side : origin.Y;
            width = side;
            height = side;
        }
        // The position is set first, then SetBoxSize applies the floored size.
        Document.Update(id, shape => shape with { X = minX, Y = minY });
        SetBoxSize(id, width, height);
    }

    private void UpdateArrowEnd(AnnoShapeId id, PointerInfo pointer)
    {
        if (Document.Shape(id) is not { } shape)
        {
            return;
        }
        // The end is stored in the arrow's local space.
        var internalPoint = Document.PointInShapeSpace(shape, pointer.PagePoint);
        if (pointer.Shift && shape.ArrowProps is { } props)
        {
            // Shift snaps the end relative to the start terminal.
            internalPoint = AngleSnapped(props.Start, internalPoint);
        }
        Document.Update(id, s =>
        {
            if (s.Kind is not AnnoShapeKind.Arrow { Props: var p })
            {
                return s;
            }
            return s with { Kind = new AnnoShapeKind.Arrow(p with { End = internalPoint }) };
        });
        // The end terminal is rebound or unbound on every move, so the hint follows the pointer.
        BindTerminal(id, ArrowTerminal.End, pointer.PagePoint, pointer.Alt);
    }

    /// Snaps an arrow's drag to 15° increments relative to the anchor, keeping
    /// the current length.
    private static Vec AngleSnapped(Vec anchor, Vec point)
    {
        var delta = Vec.Sub(point, anchor);
        // A zero length, or NaN, which also fails the > test, returns the point unchanged because
        // no angle exists.
        if (!(delta.Len > 0))
        {
            return point;
        }
        const double step = Math.PI / 12; // 15°
        // The angle is rounded to the nearest multiple of π/12. Example: 20° is 1.33 steps, which
        // rounds to 1, giving 15° at the same length.
        var snapped = Math.Round(Math.Atan2(delta.Y, delta.X) / step, MidpointRounding.AwayFromZero) * step;
        return Vec.Add(anchor, Vec.FromAngle(snapped, delta.Len));
    }

    private void BindTerminal(AnnoShapeId arrowId, ArrowTerminal terminal, Vec pagePoint, bool precise)
    {
        AnnoShape? target = null;
        var tolerance = Math.Max(4, PageDistanceForScreen(8));
        // Finds the topmost shape under the point, skipping the arrow itself, other arrows,
        // highlights and redactions. Fill is forced on so a point inside an unfilled outline still
        // binds.
        for (var i = Document.Shapes.Count - 1; i >= 0; i--)
        {
            var shape = Document.Shapes[i];
            if (shape.Id == arrowId || shape.IsArrow || shape.IsHighlight || shape.IsRedaction)
            {
                continue;
            }
            var localPoint = Document.PointInShapeSpace(shape, pagePoint);
            var geometry = Document.Geometry(shape);
            if (geometry.HitTestPoint(localPoint, tolerance, true))
            {
                target = shape;
                break;
            }
        }
        if (target is null)
        {
            // With no target, this terminal's binding is removed and the hint is cleared.
            Document.RemoveBinding(arrowId, terminal);
            SetHintedBinding(null);
            return;
        }
        var local = Document.PointInShapeSpace(target, pagePoint);
        var bounds = Document.Geometry(target).Bounds;
        // The anchor is stored as a fraction of the target's local bounds, and a zero extent uses
        // 0.5. Example: bounds X 0, W 200 and local x 50 give 0.25.
        var normalized = new Vec(
            bounds.W == 0 ? 0.5 : (local.X - bounds.X) / bounds.W,
            bounds.H == 0 ? 0.5 : (local.Y - bounds.Y) / bounds.H,
            1);
        // IsPrecise follows the flag the caller passes (Alt); IsExact is always false here.
        Document.SetBinding(new ArrowBinding
        {
            ArrowId = arrowId,
            ToId = target.Id,
            Terminal = terminal,
            NormalizedAnchor = normalized,
            IsPrecise = precise,
            IsExact = false,
        });
        SetHintedBinding(target.Id);
    }

    private void Translate(Vec origin, Dictionary<AnnoShapeId, Vec> initial, PointerInfo pointer)
    {
        // The delta is measured from the press point and added to each start position, so moves do
        // not accumulate.
        var dx = pointer.PagePoint.X - origin.X;
        var dy = pointer.PagePoint.Y - origin.Y;
        // Shift keeps only the larger axis; a tie moves vertically only.
        if (pointer.Shift)
        {
            if (Math.Abs(dx) > Math.Abs(dy))
            {
                dy = 0;
            }
            else
            {
                dx = 0;
            }
        }
        // Clamp the whole drag so the union of the selected shapes stays inside
        // the page limits, preserving their relative arrangement.
        if (PageLimits is { } limits && initial.Count > 0)
        {
            // The union is measured on already-moved shapes, so the first shape's displacement
            // since press is subtracted to recover the union's start. Example: union.X 50 with the
            // first shape moved from 20 to 30 gives baseX 40.
            var (firstId, firstStart) = initial.First();
            if (Document.Shape(firstId) is { } first)
            {
                var boxes = initial.Keys.Select(id => Document.PageBounds(id)).OfType<Box>().ToList();
                if (boxes.Count > 0)
                {
                    var union = Box.Common(boxes);
                    var baseX = union.X - (first.X - firstStart.X);
                    var baseY = union.Y - (first.Y - firstStart.Y);
                    // dx is held so that baseX + dx stays within [MinX, MaxX − union width]; dy is
                    // held the same way.
                    dx = Math.Max(limits.MinX - baseX, Math.Min(dx, limits.MaxX - baseX - union.W));
                    dy = Math.Max(limits.MinY - baseY, Math.Min(dy, limits.MaxY - baseY - union.H));
                }
            }
        }
        foreach (var (id, start) in initial)
        {
            Document.Update(id, shape => shape with { X = start.X + dx, Y = start.Y + dy });
        }
    }

    private void Resize(AnnoSelectionHandle handle, AnnoSelectionBounds bounds, AnnoDocument.SnapshotData initial, PointerInfo pointer)
    {
        // Handles without an anchor leave the document unchanged.
        if (handle.Anchor is not { } anchor)
        {
            return;
        }
        // Restoring the press-time snapshot makes the scale below apply to the original shapes,
        // not to the previous move's result.
        Document.Restore(initial);
        // The pointer is moved into the selection's local space, which is page space for a
        // multi-selection.
        var pointerLocal = bounds.Transform.Inverse.ApplyToPoint(pointer.PagePoint);
        var anchorLocal = new Vec(
            bounds.Box.X + bounds.Box.W * anchor.X,
            bounds.Box.Y + bounds.Box.H * anchor.Y,
            1);
        var scaleX = 1.0;
        var scaleY = 1.0;
        if (handle.ScalesX && bounds.Box.W != 0)
        {
            // Scale = (pointer − anchor) / (opposite edge − anchor), so the pointer on that edge
            // means 1. Example: box X 0, W 100, anchor 0 and pointer 150 give 1.5.
            var fixedX = bounds.Box.X + bounds.Box.W * (anchor.X > 0.5 ? 0 : 1);
            if (fixedX != anchorLocal.X)
            {
                scaleX = (pointerLocal.X - anchorLocal.X) / (fixedX - anchorLocal.X);
            }
        }
        if (handle.ScalesY && bounds.Box.H != 0)
        {
            var fixedY = bounds.Box.Y + bounds.Box.H * (anchor.Y > 0.5 ? 0 : 1);
            if (fixedY != anchorLocal.Y)
            {
                scaleY = (pointerLocal.Y - anchorLocal.Y) / (fixedY - anchorLocal.Y);
            }
        }
        // Shift on a corner uses the larger magnitude on both axes and keeps each sign. Example:
        // 1.5 and −0.8 become 1.5 and −1.5.
        if (pointer.Shift && handle.IsCorner)
        {
            var factor = Math.Abs(scaleX) > Math.Abs(scaleY) ? Math.Abs(scaleX) : Math.Abs(scaleY);
            scaleX = factor * (scaleX < 0 ? -1 : 1);
            scaleY = factor * (scaleY < 0 ? -1 : 1);
        }
        // Magnitudes below 0.01 are raised to 0.01 with their sign kept, and exactly zero becomes
        // +0.01, so shapes never collapse.
        if (Math.Abs(scaleX) < 0.01)
        {
            scaleX = scaleX < 0 ? -0.01 : 0.01;
        }
        if (Math.Abs(scaleY) < 0.01)
        {
            scaleY = scaleY < 0 ? -0.01 : 0.01;
        }
        foreach (var id in SelectedIds.ToList())
        {
            // isWidthOnly is set when the handle does not scale Y; text then changes its wrap
            // width instead of its font size.
            ApplyScale(id, scaleX, scaleY, anchorLocal, bounds.Transform, isWidthOnly: !handle.ScalesY);
        }
    }

    private void ApplyScale(AnnoShapeId id, double scaleX, double scaleY, Vec anchor, Mat selectionTransform, bool isWidthOnly)
    {
        if (Document.Shape(id) is not { } shape)
        {
            return;
        }
        // The shape's map into the selection's local space.
        var shapeToSelection = Mat.Multiply(selectionTransform.Inverse, shape.PageTransform);
        // The selection's axis scales are mixed by |cos| and |sin| of the shape's angle relative
        // to the selection. At 0° sx = scaleX; at 90° sx = scaleY and sy = scaleX.
        var angle = shapeToSelection.Rotation;
        var cos = Math.Abs(Math.Cos(angle));
        var sin = Math.Abs(Math.Sin(angle));
        var sx = scaleX * cos + scaleY * sin;
        var sy = scaleY * cos + scaleX * sin;
        // A box flipped by a negative scale is placed from its far corner, which the flip turns
        // into its top-left; drawn points and arrow ends flip around the origin itself.
        var size = shape.Kind is AnnoShapeKind.Draw or AnnoShapeKind.Arrow ? default : Document.Geometry(shape).Bounds;
        // The shape's origin, or far corner when flipped, is mapped into selection space, scaled
        // about the anchor, and mapped back to the page, so the anchor stays fixed.
        var localOrigin = shapeToSelection.ApplyToPoint(new Vec(sx < 0 ? size.W : 0, sy < 0 ? size.H : 0, 1));
        var newLocalOrigin = new Vec(anchor.X + (localOrigin.X - anchor.X) * scaleX, anchor.Y + (localOrigin.Y - anchor.Y) * scaleY, 1);
        var newPageOrigin = selectionTransform.ApplyToPoint(newLocalOrigin);

        Document.Update(id, current =>
        {
            var body = current with { X = newPageOrigin.X, Y = newPageOrigin.Y };
            // Box kinds take the absolute scaled size, at least 1. A numbered circle scales its
            // diameter by the mean magnitude, at least 8. Drawn points and arrow ends scale with
            // sign, so flips mirror them, and bend scales by the mean. Text either sets a fixed
            // wrap width, measured first if auto-sized, or scales its font size by the mean, at
            // least 4.
            return current.Kind switch
            {
                AnnoShapeKind.Geo { Props: var p } => body with
                {
                    Kind = new AnnoShapeKind.Geo(p with
                    {
                        W = Math.Max(1, Math.Abs(p.W * sx)),
                        H = Math.Max(1, Math.Abs(p.H * sy)),
                    }),
                },
                AnnoShapeKind.Redaction { Props: var p } => body with
                {
                    Kind = new AnnoShapeKind.Redaction(p with
                    {
                        W = Math.Max(1, Math.Abs(p.W * sx)),
                        H = Math.Max(1, Math.Abs(p.H * sy)),
                    }),
                },
                AnnoShapeKind.Highlight { Props: var p } => body with
                {
                    Kind = new AnnoShapeKind.Highlight(p with
                    {
                        W = Math.Max(1, Math.Abs(p.W * sx)),
                        H = Math.Max(1, Math.Abs(p.H * sy)),
                    }),
                },
                AnnoShapeKind.Numbered { Props: var p } => body with
                {
                    Kind = new AnnoShapeKind.Numbered(p with
                    {
                        Diameter = Math.Max(8, Math.Abs(p.Diameter * (Math.Abs(sx) + Math.Abs(sy)) / 2)),
                    }),
                },
                AnnoShapeKind.Draw { Props: var p } => body with
                {
                    Kind = new AnnoShapeKind.Draw(p with
                    {
                        Points = p.Points.Select(point => new Vec(point.X * sx, point.Y * sy, point.Z)).ToList(),
                    }),
                },
                AnnoShapeKind.Arrow { Props: var p } => body with
                {
                    Kind = new AnnoShapeKind.Arrow(p with
                    {
                        Start = new Vec(p.Start.X * sx, p.Start.Y * sy, 1),
                        End = new Vec(p.End.X * sx, p.End.Y * sy, 1),
                        Bend = p.Bend * ((Math.Abs(sx) + Math.Abs(sy)) / 2),
                    }),
                },
                AnnoShapeKind.Text { Props: var p } => body with
                {
                    Kind = new AnnoShapeKind.Text(isWidthOnly
                        ? p with
                        {
                            W = Math.Max(16, Math.Abs((p.AutoSize ? Document.TextLayout.Measure(p).W : p.W) * sx)),
                            AutoSize = false,
                        }
                        : (p with
                        {
                            FontSize = Math.Max(4, p.FontSize * ((Math.Abs(sx) + Math.Abs(sy)) / 2)),
                            W = p.AutoSize ? p.W : Math.Max(16, p.W * ((Math.Abs(sx) + Math.Abs(sy)) / 2)),
                        })),
                },
                _ => body,
            };
        });
    }

    private void Rotate(Vec center, double startAngle, AnnoDocument.SnapshotData initial, PointerInfo pointer)
    {
        // Restoring the press-time state makes delta the total angle since the press.
        Document.Restore(initial);
        var delta = Vec.Angle(center, pointer.PagePoint) - startAngle;
        if (pointer.Shift)
        {
            const double step = Math.PI / 12;
            // Shift rounds the total angle to 15° steps, the same as arrow snapping.
            delta = Math.Round(delta / step, MidpointRounding.AwayFromZero) * step;
        }
        foreach (var id in SelectedIds.ToList())
        {
            Document.Update(id, shape =>
            {
                // Each shape's X/Y point is rotated about the common centre and its Rotation grows
                // by the same delta.
                var rotated = Vec.RotWith(new Vec(shape.X, shape.Y, 1), center, delta);
                return shape with
                {
                    X = rotated.X,
                    Y = rotated.Y,
                    Rotation = shape.Rotation + delta,
                };
            });
        }
    }

    private void DragArrowHandle(AnnoShapeId id, AnnoSelectionHandle handle, PointerInfo pointer)
    {
        if (Document.Shape(id) is not { } shape)
        {
            return;
        }
        // The pointer is mapped into the arrow's local space, where Start, End and Bend live.
        var internalPoint = Document.PointInShapeSpace(shape, pointer.PagePoint);
        switch (handle.Kind)
        {
            case HandleKind.ArrowStart:
                Document.Update(id, s => s.Kind is not AnnoShapeKind.Arrow { Props: var p }
                    ? s : s with { Kind = new AnnoShapeKind.Arrow(p with { Start = internalPoint }) });
                // Moving a terminal rebinds it to whatever shape now lies under the pointer.
                BindTerminal(id, ArrowTerminal.Start, pointer.PagePoint, pointer.Alt);
                break;
            case HandleKind.ArrowEnd:
                Document.Update(id, s => s.Kind is not AnnoShapeKind.Arrow { Props: var p }
                    ? s : s with { Kind = new AnnoShapeKind.Arrow(p with { End = internalPoint }) });
                BindTerminal(id, ArrowTerminal.End, pointer.PagePoint, pointer.Alt);
                break;
            case HandleKind.ArrowMiddle:
                var bindings = Document.ArrowBindings(id);
                // The bend is measured against the arrow's actual terminal positions, with
                // bindings taken into account, not just the stored points.
                var (start, end) = ArrowShared.TerminalsInArrowSpace(Document, shape, bindings);
                var center = Vec.Med(start, end);
                var delta = Vec.Sub(end, start);
                // A zero-length arrow has no normal, so the bend is left as it was.
                if (!(delta.Len > 0))
                {
                    return;
                }
                var normal = delta.Uni.Per;
                var relative = Vec.Sub(internalPoint, center);
                // The bend is the pointer's offset from the midpoint projected onto the unit
                // normal and negated. Offsets under 4 units snap the arrow straight.
                var bend = -(relative.X * normal.X + relative.Y * normal.Y);
                if (Math.Abs(bend) < 4)
                {
                    bend = 0;
                }
                Document.Update(id, s => s.Kind is not AnnoShapeKind.Arrow { Props: var p }
                    ? s : s with { Kind = new AnnoShapeKind.Arrow(p with { Bend = bend }) });
                break;
        }
    }

    public void CreateText(Vec pagePoint)
    {
        MarkUndo();
        // New text takes every current text default.
        var props = new TextProps
        {
            Swatch = CurrentSwatch,
            FontSize = CurrentTextFontSize,
            FontFamily = CurrentFontFamily ?? AnnoFontFamily.Pro,
            IsBold = CurrentTextIsBold,
            IsItalic = CurrentTextIsItalic,
            IsUnderline = CurrentTextIsUnderline,
            Align = CurrentTextAlign,
        };
        var measured = Document.TextLayout.Measure(props);
        // The text is placed so the click is at its start, middle or end horizontally and at its
        // vertical centre. Example: End alignment, width 120 and click x 300 give left 180.
        var left = props.Align switch
        {
            TextAlign.Start => pagePoint.X,
            TextAlign.Middle => pagePoint.X - measured.W / 2,
            _ => pagePoint.X - measured.W,
        };
        var shape = new AnnoShape
        {
            X = left,
            Y = pagePoint.Y - measured.H / 2,
            Kind = new AnnoShapeKind.Text(props),
        };
        Document.Add(shape);
        SelectedIds = [shape.Id];
        // StartEditingText makes the new shape the single selection and sends the editing and
        // change notifications.
        StartEditingText(shape.Id);
    }

    public void StartEditingText(AnnoShapeId id)
    {
        // Missing or non-text ids are ignored, and editing state is left as it was.
        if (Document.Shape(id) is not { } shape || !shape.IsText)
        {
            return;
        }
        EditingTextId = id;
        SelectedIds = [id];
        OnEditingTextChanged?.Invoke(id);
        NotifyChanged();
    }

    /// Ends text editing; under the Text tool it returns to Select unless keepTool is set, as when
    /// the user has just picked a tool.
    public void StopEditingText(bool keepTool = false)
    {
        if (EditingTextId is not { } id)
        {
            return;
        }
        EditingTextId = null;
        // Text that is empty or only whitespace is deleted when editing ends and dropped from the
        // selection.
        if (Document.Shape(id) is { } shape && shape.TextProps is { } props && string.IsNullOrWhiteSpace(props.Text))
        {
            Document.Delete([id]);
            SelectedIds.Remove(id);
        }
        OnEditingTextChanged?.Invoke(null);
        if (!keepTool && Tool == AnnotationTool.Text)
        {
            Tool = AnnotationTool.Select;
        }
        NotifyChanged();
    }

    public void UpdateEditingText(AnnoShapeId id, string text)
    {
        // Missing shapes, non-text shapes and unchanged text return early with no notification.
        if (Document.Shape(id) is not { } shape || shape.TextProps is not { } props || props.Text == text)
        {
            return;
        }
        var before = Document.TextLayout.Measure(props);
        var next = props with { Text = text };
        var after = Document.TextLayout.Measure(next);
        // For middle and end alignment, a change in width moves the left edge so the aligned point
        // stays put. Example: Middle with width 100 growing to 140 moves it left by 20.
        var delta = after.W - before.W;
        Vec? adjust = props.Align switch
        {
            TextAlign.Middle => new Vec(delta / 2, 0, 1),
            TextAlign.End => new Vec(delta, 0, 1),
            _ => null,
        };
        Document.Update(id, s =>
        {
            // The top-left is in page space, so the local align `adjust` is
            // rotated by the shape's rotation before it is applied.
            var moved = s;
            if (adjust is { } d)
            {
                // Example: a 20-unit shift at 90° rotation moves the shape along page Y instead of
                // X.
                var pageAdjust = Vec.Rot(d, s.Rotation);
                moved = s with { X = s.X - pageAdjust.X, Y = s.Y - pageAdjust.Y };
            }
            return moved with { Kind = new AnnoShapeKind.Text(next) };
        });
        NotifyChanged();
    }

}

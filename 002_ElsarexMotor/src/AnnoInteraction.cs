using System.Collections.Generic;

namespace Elsarex.Motor
{
    /// <summary>
    /// Closed set of editor gesture states, modelled as nested records so each state is a distinct
    /// type with value equality. A gesture holds only the data needed to continue it, such as the
    /// pointer origin or a snapshot of the shapes taken when it began, so each move can be computed
    /// from that start rather than by adding up deltas.
    /// </summary>
    public abstract record AnnoInteraction
    {
        /// <summary>
        /// A default "ready, waiting" state.
        /// </summary>
        public sealed record Idle : AnnoInteraction { };
        /// <summary>
        /// Actively drawing a freehand shape.
        /// </summary>
        public sealed record Drawing(AnnoShapeId Id, Vec Origin) : AnnoInteraction;
        /// <summary>
        /// Actively creating a box or ellipse shape.
        /// </summary>
        public sealed record CreatingGeo(AnnoShapeId Id, Vec Origin) : AnnoInteraction;
        /// <summary>
        /// Actively creating an arrow shape.
        /// </summary>
        public sealed record CreatingArrow(AnnoShapeId Id) : AnnoInteraction;
        /// <summary>
        /// Drag-selecting.
        /// </summary>
        public sealed record Brushing(Vec Origin) : AnnoInteraction;
        /// <summary>
        /// Moving selected shapes around the canvas.
        /// </summary>
        public sealed record Translating
            (Vec Origin, Dictionary<AnnoShapeId, Vec> Initial) : AnnoInteraction;
        /// <summary>
        /// Using a handle to stretch selected shapes.
        /// </summary>
        public sealed record Resizing(
            AnnoSelectionHandle Handle,
            AnnoSelectionBounds Bounds,
            AnnoDocument.SnapshotData Initial) : AnnoInteraction;
        /// <summary>
        /// Dragging a selection rotation handle.
        /// </summary>
        public sealed record Rotating(
            Vec Center,
            double StartAngle,
            AnnoDocument.SnapshotData Initial) : AnnoInteraction;
        /// <summary>
        /// Dragging an arrow handle.
        /// </summary>
        public sealed record DraggingArrowHandle(
            AnnoShapeId Id,
            AnnoSelectionHandle Handle) : AnnoInteraction;
    }
}

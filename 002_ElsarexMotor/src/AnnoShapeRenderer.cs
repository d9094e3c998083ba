/*
 * Turns an annotation shape into a list of render elements by dispatching on its kind. Geo shapes
 * become a filled or stroked outline, freehand drawings become solid ink paths, arrows become a
 * body stroke plus optional arrowheads, and text becomes glyph outlines. Redaction, highlight and
 * numbered shapes each wrap their props in one content element. Stroked outlines share one helper
 * that picks a rough drawn path, a solid path or a combined dashed path from the dash style. Empty
 * text, empty point lists and arrows without valid arrow info yield an empty list.
 */
namespace Elsarex.Motor
{
    public static class AnnoShapeRenderer
    {
        /// <summary>
        /// Only two kinds use the document: arrows look up their computed arrow info, and text uses
        /// the document's text layout. Any kind not matched here throws.
        /// </summary>
        public static List<RenderElement> Elements(AnnoShape shape, AnnoDocument document) =>
            shape.Kind switch
            {
                AnnoShapeKind.Geo g => GeoElements(g.Props),
                AnnoShapeKind.Draw d => DrawElements(d.Props),
                AnnoShapeKind.Arrow => ArrowElements(shape, document),
                AnnoShapeKind.Text t => TextElements(t.Props, document),
                AnnoShapeKind.Redaction r => [new RenderElement { Content = new RenderContent.Redaction(r.Props) }],
                AnnoShapeKind.Highlight h => [new RenderElement { Content = new RenderContent.Spotlight(h.Props.W, h.Props.H) }],
                AnnoShapeKind.Numbered n => [new RenderElement { Content = new RenderContent.Numbered(n.Props) }],
                _ => throw new InvalidOperationException("Unknown shape kind"),
            };

        /// <summary>
        /// Text with no characters renders nothing. Otherwise the glyph outlines are filled with
        /// the swatch, with even-odd fill turned off.
        /// </summary>
        private static List<RenderElement> TextElements(TextProps props, AnnoDocument document) =>
            props.Text.Length == 0
                ? []
                : [new RenderElement { Content = new RenderContent.Glyphs(document.TextLayout.GlyphPath(props)), Fill = props.Swatch, UsesEvenOddFill = false }];

        private static List<RenderElement> DrawElements(DrawProps props)
        {
            // A drawing with no recorded points renders nothing instead of asking the ink renderer
            // for an empty stroke.
            if (props.Points.Count == 0)
            {
                return [];
            }
            // The solid presets turn thinning off, so the ink keeps its width along the recorded
            // points without pressure taper.
            StrokeOptions options = FreehandSettings.ForDrawShape(
                isPen: props.IsPen, isComplete: props.IsComplete, strokeWidth: props.StrokeWidth,
                forceComplete: false, forceSolid: true);
            InkPathSink sink = SvgInk.Render(props.Points, options);
            // The ink outline is filled rather than stroked, so this element carries a Fill and no
            // Stroke.
            return [new RenderElement { Content = new RenderContent.Path(sink.Path), Fill = props.Swatch, UsesEvenOddFill = false }];
        }

        private static List<RenderElement> GeoElements(GeoProps props)
        {
            PathBuilder path = GeoPaths.PathFor(props);
            // Any fill style other than None returns only the filled path, with no stroke element.
            // The dash style and stroke width are then not used.
            if (props.Fill != AnnoFillStyle.None)
            {
                return [new RenderElement { Content = new RenderContent.Path(path.SolidPath()), Fill = props.Swatch }];
            }
            // Every unfilled geo shape passes the same empty seed, unlike arrows, which pass their
            // shape id.
            return [StrokeElement(path, props.Dash, props.StrokeWidth, props.Swatch, "")];
        }

        /// <summary>
        /// Draw builds a hand-drawn path in two passes from the seed, Solid uses the plain path,
        /// and every other dash style goes through the dashed builder. All three are stroked with
        /// the given color and width.
        /// </summary>
        private static RenderElement StrokeElement(PathBuilder path, DashStyle dash, double strokeWidth, AnnotationSwatch color, string seed) =>
            dash switch
            {
                DashStyle.Draw => new RenderElement
                {
                    Content = new RenderContent.Path(path.DrawPath(new PathBuilder.DrawOptions(
                        StrokeWidth: strokeWidth, RandomSeed: seed, Offset: null, Roundness: null, Passes: 2))),
                    Stroke = color, StrokeWidth = strokeWidth,
                },
                DashStyle.Solid => new RenderElement { Content = new RenderContent.Path(path.SolidPath()), Stroke = color, StrokeWidth = strokeWidth },
                _ => DashedElement(path, strokeWidth, dash, color),
            };

        private static RenderElement DashedElement(PathBuilder path, double strokeWidth, DashStyle dash, AnnotationSwatch color)
        {
            // Dash segments are merged into one path so the result is a single element. The dash
            // array and phase come from the first segment only, and an empty segment list gives an
            // empty path with no dashes and phase 0.
            List<PathBuilder.DashedSegment> segments = path.DashedSegments(strokeWidth, dash);
            PathData combined = new();
            foreach (PathBuilder.DashedSegment segment in segments)
            {
                combined.AddPath(segment.Path);
            }
            PathBuilder.DashedSegment? first = segments.FirstOrDefault();
            return new RenderElement
            {
                Content = new RenderContent.Path(combined), Stroke = color, StrokeWidth = strokeWidth,
                Dashes = first?.Dashes ?? [], DashPhase = first?.Phase ?? 0,
            };
        }

        private static List<RenderElement> ArrowElements(AnnoShape shape, AnnoDocument document)
        {
            // Missing arrow props, missing arrow info or info not flagged valid all render
            // nothing.
            if (shape.ArrowProps is not { } arrow || document.ArrowInfo(shape.Id) is not { IsValid: true } info)
            {
                return [];
            }
            List<RenderElement> elements =
            [
                StrokeElement(ArrowPath.Body(info), arrow.Dash, arrow.StrokeWidth, arrow.Swatch, shape.Id.Raw),
            ];
            // Start is handled before End, so a start head's element, when present, comes before
            // the end head's. A terminal whose head lookup gives no value adds nothing.
            foreach (ArrowTerminal which in new[] { ArrowTerminal.Start, ArrowTerminal.End })
            {
                if (Arrowheads.PathFor(info, which, arrow.StrokeWidth) is var (path, filled))
                {
                    elements.Add(new RenderElement
                    {
                        Content = new RenderContent.Path(path.SolidPath()),
                        Fill = filled ? arrow.Swatch : null, Stroke = arrow.Swatch, StrokeWidth = arrow.StrokeWidth,
                    });
                }
            }
            return elements;
        }
    }
}

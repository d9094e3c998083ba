/*
 * Checks that an AnnotationFile survives a write and a read. A file with one shape of each kind,
 * one binding and a background node is turned into JSON, parsed back and compared field by field.
 * Other tests cover versions: a file with no version or version 1 reads as version 1 and yields no
 * shapes, while version 2 yields them. Malformed files, such as one with no background or with an
 * unknown shape kind, must throw a JsonException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Elsarex.Motor;

namespace Elsarex.Tests;

public class AnnotationFileTests
{
    /// <summary>
    /// Box sets an offset, a rotation, and an ellipse with solid fill and dotted dash. If a round
    /// trip dropped any of these values, the equality check on the shapes would fail.
    /// </summary>
    private static readonly AnnoShape Box = new() { X = 10, Y = 20, Rotation = 0.5, Kind = new AnnoShapeKind.Geo(new GeoProps { Geo = GeoKind.Ellipse, Fill = AnnoFillStyle.Solid, Dash = DashStyle.Dotted }) };
    private static readonly AnnoShape Arrow = new() { Opacity = 0.5, Kind = new AnnoShapeKind.Arrow(new ArrowProps { Bend = 20, ArrowheadStart = Arrowhead.Diamond, Swatch = new AnnotationSwatch(0.1, 0.2, 0.3, 0.4) }) };

    /// <summary>
    /// The list holds one shape for each of the seven kinds that the document's geometry switch
    /// handles. The equality check compares the lists in order.
    /// </summary>
    private static readonly List<AnnoShape> EveryKind =
    [
        Box,
        Arrow,
        new() { Kind = new AnnoShapeKind.Draw(new DrawProps { Points = [new Vec(0, 0, 0.5), new Vec(3, 4, 0.7)], IsPen = true, IsClosed = true }) },
        new() { Kind = new AnnoShapeKind.Text(new TextProps { Text = "a\nb", Align = TextAlign.Middle, FontFamily = AnnoFontFamily.Rounded, AutoSize = false }) },
        new() { Kind = new AnnoShapeKind.Redaction(new RedactionProps { Kind = RedactionKind.Pixelate, Density = 0.9 }) },
        new() { Kind = new AnnoShapeKind.Highlight(new HighlightProps { W = 5 }) },
        new() { Kind = new AnnoShapeKind.Numbered(new NumberedProps { Value = 3 }) },
    ];

    [Fact]
    public void A_file_keeps_every_shape_kind_the_bindings_and_the_background_as_it_was()
    {
        // The background carries futureField, an extra field. DeepEquals below checks that this
        // field comes back unchanged in the raw node.
        var background = JsonNode.Parse("""{"kind":"gradient","colors":[{"r":1,"g":0,"b":0,"a":1}],"futureField":[1,2]}""");
        var binding = new ArrowBinding { ArrowId = Arrow.Id, ToId = Box.Id, Terminal = ArrowTerminal.End, NormalizedAnchor = new Vec(0.2, 0.8), IsPrecise = true, IsExact = false };
        var file = new AnnotationFile { BaseImageFileName = "shot.png", Background = background, Shapes = EveryKind, Bindings = [binding] };

        var read = AnnotationFile.Parse(file.ToJson());

        Assert.Equal((2, "shot.png"), (read.Version, read.BaseImageFileName));
        Assert.Equal(EveryKind, read.Shapes);
        Assert.Equal([binding], read.Bindings);
        Assert.True(JsonNode.DeepEquals(background, read.Background));
        var carried = read.Background.Deserialize<AnnoBackground>(MotorJson.Options)!;
        // The gradient's single colour {r 1, g 0, b 0, a 1} equals Swatches.Red (1, 0.23, 0.19)
        // with G and B set to 0. Its A is the default of 1.
        Assert.Equal((BackgroundKind.Gradient, Swatches.Red with { G = 0, B = 0 }), (carried.Kind, carried.Colors.Single()));
    }

    /// <summary>
    /// All three inputs hold one highlight shape. With no version or version 1, the shape is
    /// skipped and the count is 0; with version 2, the count is 1. Bindings stay empty in every
    /// case.
    /// </summary>
    [Theory]
    [InlineData("""{"background":{},"shapes":[{"kind":{"highlight":{"_0":{}}}}]}""", 1)]
    [InlineData("""{"version":1,"background":{},"shapes":[{"kind":{"highlight":{"_0":{}}}}]}""", 1)]
    [InlineData("""{"version":2,"background":{},"shapes":[{"kind":{"highlight":{"_0":{}}}}]}""", 2)]
    public void Shapes_and_bindings_are_read_from_version_2_on(string json, int version)
    {
        var file = AnnotationFile.Parse(json);
        Assert.Equal(version, file.Version);
        Assert.Equal(version >= 2 ? 1 : 0, file.Shapes.Count);
        Assert.Empty(file.Bindings);

        // A saved file is written in the current version, so its shapes are read back.
        file.Shapes = [Box];
        Assert.Equal([Box], AnnotationFile.Parse(file.ToJson()).Shapes);
    }

    /// <summary>
    /// Refused inputs: an array root, a missing background, a null background, the unknown kind
    /// "star", two kinds in one object, a kind without its _0 payload, and an empty kind.
    /// </summary>
    [Theory]
    [InlineData("""[]""")]
    [InlineData("""{"version":2}""")]
    [InlineData("""{"version":2,"background":null}""")]
    [InlineData("""{"version":2,"background":{},"shapes":[{"kind":{"star":{"_0":{}}}}]}""")]
    [InlineData("""{"version":2,"background":{},"shapes":[{"kind":{"geo":{"_0":{}},"draw":{"_0":{}}}}]}""")]
    [InlineData("""{"version":2,"background":{},"shapes":[{"kind":{"geo":{}}}]}""")]
    [InlineData("""{"version":2,"background":{},"shapes":[{"kind":{}}]}""")]
    public void A_file_without_a_background_or_with_an_unknown_shape_kind_is_refused(string json) =>
        Assert.ThrowsAny<JsonException>(() => AnnotationFile.Parse(json));
}

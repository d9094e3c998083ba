// Draws a few annotations with pointer events, renders them and saves and reopens the file:
//   dotnet run --project 002_ElsarexMotor/example -- <annotation file>
using System.Text.Json;
using Elsarex.Motor;
using Elsarex.Stubs;

// The text step runs only if the text drag left a shape in editing, as shown by EditingTextId;
// otherwise no text is typed and editing is not stopped.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: Elsarex.Motor.Example <annotation file>");
    return 2;
}

// An 800x600 frame over a 1600x1200 capture: one screen pixel is two page units.
var editor = new AnnoEditor(new PlainTextLayout())
{
    Viewport = new AnnoViewport { FrameWidth = 800, FrameHeight = 600, ImageWidth = 1600, ImageHeight = 1200 },
};

// Each pointer event carries both the screen point and its page point from ScreenToPage, so with
// this viewport a press at screen (100, 100) lands at page (200, 200).
PointerInfo At(double x, double y) => new(new Vec(x, y), editor.ScreenToPage(new Vec(x, y)));

// Drag sets the tool before the press, sends the first point as a press, each later point as a
// move and the last point again as the release; a one-point path gives a press and a release at
// the same spot with no move.
void Drag(AnnotationTool tool, params (double X, double Y)[] path)
{
    editor.Tool = tool;
    editor.PointerDown(At(path[0].X, path[0].Y));
    foreach (var (x, y) in path.Skip(1))
    {
        editor.PointerMove(At(x, y));
    }
    editor.PointerUp(At(path[^1].X, path[^1].Y));
}

Drag(AnnotationTool.Rectangle, (100, 100), (300, 250));
Drag(AnnotationTool.Arrow, (200, 175), (450, 350), (500, 400));
Drag(AnnotationTool.Freehand, (400, 100), (430, 120), (460, 110), (490, 140), (520, 120));
Drag(AnnotationTool.NumberedCircle, (600, 300));
Drag(AnnotationTool.Text, (100, 450));
if (editor.EditingTextId is { } textId)
{
    editor.UpdateEditingText(textId, "Look here");
    editor.StopEditingText();
}
editor.SetBackground(AnnoBackground.FromColor(new AnnotationSwatch(0.2, 0.4, 0.9)));

Console.WriteLine("Rendered:");
foreach (var shape in editor.Shapes)
{
    // Each element is listed by its content type, with a segment count only when it carries a
    // path.
    var elements = AnnoShapeRenderer.Elements(shape, editor.Document);
    var described = elements.Select(e => $"{e.Content.GetType().Name}{(e.Path is { } p ? $" of {p.Segments.Count} segments" : "")}");
    Console.WriteLine($"  {shape.Tool} at ({shape.X:0.#}, {shape.Y:0.#}): {string.Join(", ", described)}");
}

// The background is stored as a JSON node written with MotorJson.Options, the same options the
// reopening step reads it back with.
var snapshot = editor.Document.Snapshot();
var file = new AnnotationFile
{
    BaseImageFileName = "capture.png",
    Background = JsonSerializer.SerializeToNode(snapshot.Background, MotorJson.Options),
    Shapes = snapshot.Shapes,
    Bindings = snapshot.Bindings,
};
File.WriteAllText(args[0], file.ToJson());
Console.WriteLine($"Saved {file.Shapes.Count} shapes and {file.Bindings.Count} bindings to {args[0]}");

var opened = AnnotationFile.Parse(File.ReadAllText(args[0]));
// The reader reuses the first editor's viewport, and ReplaceDocument loads the parsed shapes and
// bindings together with the background turned back into an AnnoBackground.
var reader = new AnnoEditor(new PlainTextLayout()) { Viewport = editor.Viewport };
reader.ReplaceDocument(opened.Shapes, opened.Bindings, background: opened.Background.Deserialize<AnnoBackground>(MotorJson.Options));
Console.WriteLine($"Opened version {opened.Version} of {opened.BaseImageFileName}: background {reader.Document.Background?.Kind}");
foreach (var shape in reader.Shapes)
{
    // Bindings are looked up for every shape, but only arrows print whether their start and end
    // terminals are bound.
    var bindings = reader.Document.ArrowBindings(shape.Id);
    var bound = shape.IsArrow ? $", start bound: {bindings.Start is not null}, end bound: {bindings.End is not null}" : "";
    Console.WriteLine($"  {shape.Tool} at ({shape.X:0.#}, {shape.Y:0.#}){bound}");
}
return 0;

/*
 * Reads and writes the annotation document as JSON. Parse loads the top-level object as a JsonNode
 * tree and keeps the background as a detached copy. Shapes and bindings are deserialized through
 * the shared MotorJson options only for version 2 and later. ToJson builds the object back the
 * same way. AnnoShapeKindConverter reads and writes one shape kind as { name: { "_0": props } },
 * using the options it is handed for the payload.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Elsarex.Motor;

/// <summary>
/// Shared JSON configuration for annotation files, so that every reader and writer
/// agrees on the naming and the enums written as strings.
/// </summary>
public static class MotorJson
{
    /// <summary>
    /// Builds the one instance kept in Options: camelCase property names, and enums written as
    /// camelCase strings. The true argument also lets a reader accept enums given as integers.
    /// </summary>
    static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
        return options;
    }

    /// <summary>
    /// Created once and shared. System.Text.Json locks an options instance after its first use, so
    /// converters belong in Create rather than being added to this field later.
    /// </summary>
    public static readonly JsonSerializerOptions Options = Create();
}

/// <summary>
/// Writes and reads a shape kind as an object with a single case whose payload
/// sits under "_0", e.g. { "geo": { "_0": ... } }.
/// </summary>
public sealed class AnnoShapeKindConverter : JsonConverter<AnnoShapeKind>
{
    public override AnnoShapeKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Buffers the whole value so the case name and payload can be inspected before choosing a
        // target type.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;

        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("A shape kind must be an object");
        // Exactly one property is allowed: zero or a second one both throw, so { "geo": ...,
        // "draw": ... } is rejected rather than read as its first case.
        using var e = root.EnumerateObject();
        if (!e.MoveNext())
            throw new JsonException("A shape kind needs a case");
        var name = e.Current.Name;
        var payload = e.Current.Value;
        if (e.MoveNext())
            throw new JsonException("A shape kind has exactly one case");
        // The case body must be an object holding "_0". If the body is not an object at all,
        // TryGetProperty throws InvalidOperationException instead of the JsonException below.
        if (!payload.TryGetProperty("_0", out var value))
            throw new JsonException($"Shape kind '{name}' has no \"_0\" payload");

        // Each payload is deserialized with the caller's options, so its property naming follows
        // those options. An unmatched case name throws.
        return name switch
        {
            "geo" => new AnnoShapeKind.Geo(
                value.Deserialize<GeoProps>(options)!),
            "draw" => new AnnoShapeKind.Draw(
                value.Deserialize<DrawProps>(options)!),
            "arrow" => new AnnoShapeKind.Arrow(
                value.Deserialize<ArrowProps>(options)!),
            "text" => new AnnoShapeKind.Text(
                value.Deserialize<TextProps>(options)!),
            "redaction" => new AnnoShapeKind.Redaction(
                value.Deserialize<RedactionProps>(options)!),
            "highlight" => new AnnoShapeKind.Highlight(
                value.Deserialize<HighlightProps>(options)!),
            "numbered" => new AnnoShapeKind.Numbered(
                value.Deserialize<NumberedProps>(options)!),
            _ => throw new JsonException($"Unknown shape kind '{name}'"),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        AnnoShapeKind value,
        JsonSerializerOptions options)
    {
        // The first arm casts to object so that every arm yields a (string, object) pair.
        var (name, payload) = value switch
        {
            AnnoShapeKind.Geo d => ("geo", (object)d.Props),
            AnnoShapeKind.Draw d => ("draw", d.Props),
            AnnoShapeKind.Arrow d => ("arrow", d.Props),
            AnnoShapeKind.Text d => ("text", d.Props),
            AnnoShapeKind.Redaction d => ("redaction", d.Props),
            AnnoShapeKind.Highlight d => ("highlight", d.Props),
            AnnoShapeKind.Numbered d => ("numbered", d.Props),
            _ => throw new JsonException("Unknown shape kind"),
        };
        writer.WriteStartObject();
        writer.WritePropertyName(name);
        writer.WriteStartObject();
        writer.WritePropertyName("_0");
        // Passing the concrete props type uses that type's contract, so a Geo value comes out as {
        // "geo": { "_0": { ...GeoProps members... } } }.
        JsonSerializer.Serialize(writer, payload, payload.GetType(), options);
        writer.WriteEndObject();
        writer.WriteEndObject();
    }
}

/// <summary>
/// The annotation file: version, shapes and bindings next to a background
/// that is carried untouched and written back as it was read.
/// </summary>
public sealed class AnnotationFile
{
    /// <summary>
    /// ToJson writes this value whatever Version holds.
    /// </summary>
    public const int CurrentVersion = 2;

    /// <summary>Shapes and bindings are only read from version 2 files on.</summary>
    public int Version { get; set; } = CurrentVersion;

    public string BaseImageFileName { get; set; } = "";

    /// <summary>
    /// Parse rejects files without a background, but ToJson writes "background": null when this is
    /// unset.
    /// </summary>
    public JsonNode? Background { get; set; }

    public List<AnnoShape> Shapes { get; set; } = new();

    public List<ArrowBinding> Bindings { get; set; } = new();

    /// <summary>
    /// A missing version means 1, and a version below 2 leaves Shapes and Bindings empty even if
    /// the JSON contains them. Throws JsonException for a non-object root or a missing or null
    /// background. GetValue also throws when version or baseImageFileName has the wrong JSON type.
    /// </summary>
    public static AnnotationFile Parse(string json)
    {
        var root = JsonNode.Parse(json) as JsonObject
            ?? throw new JsonException("An annotation file must be a JSON object");

        var version = root["version"]?.GetValue<int>() ?? 1;
        var file = new AnnotationFile
        {
            Version = version,
            BaseImageFileName = root["baseImageFileName"]?.GetValue<string>() ?? "",
            Background = root["background"]?.DeepClone()
                ?? throw new JsonException("An annotation file needs a background"),
        };
        if (version >= 2)
        {
            file.Shapes = root["shapes"]?.Deserialize<List<AnnoShape>>(MotorJson.Options) ?? new();
            file.Bindings = root["bindings"]?.Deserialize<List<ArrowBinding>>(MotorJson.Options) ?? new();
        }
        return file;
    }

    /// <summary>
    /// Always writes CurrentVersion, so a version 1 file that is read and written again comes out
    /// as version 2 with empty shape and binding arrays.
    /// </summary>
    public string ToJson()
    {
        var root = new JsonObject
        {
            ["version"] = CurrentVersion,
            ["baseImageFileName"] = BaseImageFileName,
            ["shapes"] = JsonSerializer.SerializeToNode(Shapes, MotorJson.Options),
            ["bindings"] = JsonSerializer.SerializeToNode(Bindings, MotorJson.Options),
            ["background"] = Background?.DeepClone(),
        };
        return root.ToJsonString();
    }
}

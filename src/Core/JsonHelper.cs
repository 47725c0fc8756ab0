using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beutl;

/// <summary>Reads and writes the editor's JSON files.</summary>
public static class JsonHelper
{
    /// <summary>The options that model values are read and written with.</summary>
    public static JsonSerializerOptions SerializerOptions { get; } = new(JsonSerializerDefaults.General)
    {
        Converters = { new Media.Source.MediaSourceJsonConverter() },
    };

    /// <summary>The type name an object carries in its <c>$type</c> member.</summary>
    public static bool TryGetDiscriminator(JsonObject obj, [NotNullWhen(true)] out string? name)
    {
        name = obj["$type"] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
        return name is not null;
    }

    /// <summary>Reads the JSON file at <paramref name="path"/>; null when it is missing or is not valid JSON.</summary>
    public static JsonNode? JsonRestore(string path)
    {
        if (!File.Exists(path)) return null;

        using FileStream stream = File.OpenRead(path);
        try
        {
            return JsonNode.Parse(stream);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes <paramref name="node"/> to <paramref name="path"/> as indented JSON.</summary>
    public static void JsonSave(JsonNode node, string path)
    {
        using FileStream stream = File.Create(path);
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        node.WriteTo(writer);
    }
}

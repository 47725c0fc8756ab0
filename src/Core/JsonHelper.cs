using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beutl;

/// <summary>Reads and writes the editor's JSON files.</summary>
public static class JsonHelper
{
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

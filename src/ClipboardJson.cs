/*
 * Parses clipboard text as JSON and returns null instead of throwing when the text is malformed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beutl.Editor;

internal static class ClipboardJson {
    public static JsonNode? TryParse(string json) {
        try {
            return JsonNode.Parse(json);
        }
        catch (JsonException) {
            return null;
        }
    }
}

/*
 * Reads the element file that crash recovery kept in its original form: the file is UTF-8 JSON
 * text, with or without a byte order mark.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beutl.Editor.Services;

internal static class RecoveredElementJsonScanner
{
    public static string DecodeRecoveryMetadata(byte[] file) => new UTF8Encoding(false).GetString(file).TrimStart('\uFEFF');

    /// <summary>The text as a JSON object, or null when it is not one.</summary>
    public static JsonObject? TryParseTopLevelObject(string text)
    {
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/*
 * Reads a saved element's display summary from its JSON root: name, layer, time range and accent
 * colour, each with a fallback. ToChanges then copies that summary, together with the file's Id
 * and path and the change items, into an ElementChanges entry.
 */
using System.Text.Json.Nodes;
using Beutl.Language;
using Beutl.Media;
using Beutl.ProjectSystem;

namespace Beutl.Editor.VersionControl.Changes;

/// <summary>
/// 1つの .belement ファイルの概要。JSON から読み取る。
/// </summary>
internal sealed record ElementSummary(
    string Name,
    int Layer,
    MediaTime Start,
    MediaTime Length,
    Color AccentColor)
{

    public static ElementSummary Read(JsonObject root)
    {
        var name = PersistedJson.GetString(root, "Name");

        if (string.IsNullOrEmpty(name))
        {
            // 名前を持たないエレメントは、先頭のオブジェクトの型で代替する。
            name = root["Objects"] is JsonArray { Count: > 0 } objects
                    && objects[0] is JsonObject element
                    && PersistedType.Of(element, null) is { Type: { } type }
                ? TypeDisplayHelpers.GetLocalizedName(type)
                : Strings.VersionChange_Element;
        }

        // Start and Length are read together as one range.
        var range = PersistedValues.ReadRange(root, "Start", "Length");
        return new ElementSummary(
            Name: name,
            Layer: PersistedJson.TryReadValue(root["ZIndex"], typeof(int), out var layer) && layer is int zIndex ? zIndex : 0,
            Start: range.Start,
            Length: range.Length,
            AccentColor: ReadColor(root["AccentColor"])
                         ?? ReadColor(PersistedMembers.GetDefaults(typeof(Element))?["AccentColor"]) ?? default);
    }

    public ElementChanges ToChanges(
        ElementFile file,
        ElementChangeStatus status,
        IReadOnlyList<ProjectChange> items)
    {
        return new ElementChanges(
            file.Id,
            status,
            Name,
            file.Path,
            Layer,
            Start,
            Length,
            AccentColor,
            items);
    }

    private static Color? ReadColor(JsonNode? node)
    {
        // Returns null rather than a default colour, so the caller's ?? chain can try the next
        // source.
        return PersistedJson.TryReadValue(node, typeof(Color), out var value) && value is Color color
            ? color
            : null;
    }
}

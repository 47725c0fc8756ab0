/*
 * Holds one undisplayable item as an immutable record: optional references to whatever owns the
 * data, a required breadcrumb and kind, and the stored JSON or original file bytes used for
 * previews. HasPreview tells whether GetPreview has something to show. GetPreview decodes the
 * original file through RecoveredElementJsonScanner when one is set, and otherwise indents the
 * stored JSON. GetKindLabel is static, needs no instance, and maps a kind plus two flags to a
 * localized string.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

using Beutl.Animation;
using Beutl.Language;
using Beutl.NodeGraph;
using Beutl.ProjectSystem;

namespace Beutl.Editor.Services;

/// <summary>
/// Identifies a single item of undisplayable data in a project. Covers project files,
/// elements, scenes, graph nodes, node-tree-subgraph definitions, animations, keyframes,
/// layers, scene markers (frame bookmarks), element transition edges, and opaque values
/// (e.g. [UnsupportedValue]).
/// </summary>
/// <remarks>
/// Target locations are stored as hard references to the objects that still own the
/// underlying data.
/// </remarks>
internal sealed record UndisplayableDataEntry
{
    public Scene? Scene { get; init; }
    public Element? Element { get; init; }

    /// <summary>The owning object for graph node / keyframe / graph-boundary views.</summary>
    public CoreObject? TargetObject { get; init; }

    /// <summary>The concrete property owner for property values/animations.</summary>
    public CoreObject? PropertyOwner { get; init; }

    public string? PropertyName { get; init; }
    public ElementEdge? TransitionEdge { get; init; }
    public GraphModel? RootGraph { get; init; }
    public GraphModel? ContainingGraph { get; init; }
    public GraphNode? GraphNode { get; init; }
    public IKeyFrameAnimation? Animation { get; init; }
    public KeyFrame? KeyFrame { get; init; }
    public TimelineLayer? Layer { get; init; }
    public SceneMarker? Marker { get; init; }

    /// <summary>
    /// The chain of ancestor names (from project root down to the element that owns the
    /// item).
    /// </summary>
    public required string Breadcrumb { get; init; }

    public required UndisplayableDataKind Kind { get; init; }

    /// <summary>
    /// The unknown type's full name.
    /// </summary>
    public string? TypeName { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers that never set it see no keys instead of null; an
    /// explicit init can still make it null.
    /// </summary>
    public IReadOnlyList<string>? UnknownKeys { get; init; } = Array.Empty<string>();
    public string? ErrorMessage { get; init; }

    /// <summary>Project file path for file-level outcomes such as unmatched recovery metadata.</summary>
    public string? SourceFilePath { get; init; }

    public bool IsRecoveryProtected { get; init; }
    public bool IsUnreadableElement { get; init; }
    public bool IsLegacyNodeTree { get; init; }

    public JsonNode? Json { get; init; }

    public byte[]? OriginalFile { get; init; }

    /// <summary>
    /// LossyEasing counts as previewable even with neither JSON nor a file; GetPreview then falls
    /// through and returns the text "null".
    /// </summary>
    public bool HasPreview => Json is not null || OriginalFile is not null || Kind == UndisplayableDataKind.LossyEasing;

    public static string GetKindLabel(
                UndisplayableDataKind kind,
                bool unreadable = false,
                bool? legacyNodeTree = null)
    {
        // The flags only matter for their own kind: unreadable picks UnreadableElement only under
        // DeserializationFailed, and legacyNodeTree only affects UnmigratedLegacyContent, where
        // true, false and null give the node-tree, operator and generic legacy labels. Any kind
        // not listed, including values outside the enum, gets DroppedValue.
        return kind switch
        {
            UndisplayableDataKind.TypeNotFound => UndisplayableDataStrings.TypeNotFound,
            UndisplayableDataKind.DeserializationFailed => unreadable
                ? UndisplayableDataStrings.UnreadableElement
                : UndisplayableDataStrings.DeserializationFailed,
            UndisplayableDataKind.UnmigratedLegacyContent => legacyNodeTree switch
            {
                true => UndisplayableDataStrings.LegacyNodeTree,
                false => UndisplayableDataStrings.LegacyOperator,
                null => UndisplayableDataStrings.LegacyContent,
            },
            UndisplayableDataKind.UnknownMembers => UndisplayableDataStrings.UnknownMembers,
            UndisplayableDataKind.UnknownAnimations => UndisplayableDataStrings.UnknownAnimations,
            UndisplayableDataKind.UnknownExpressions => UndisplayableDataStrings.UnknownExpressions,
            UndisplayableDataKind.LossyEasing => UndisplayableDataStrings.LossyEasing,
            _ => UndisplayableDataStrings.DroppedValue,
        };
    }

    /// <summary>
    /// One shared instance is reused for every preview, so indented output is produced without
    /// building new options on each call.
    /// </summary>
    private static readonly JsonSerializerOptions s_indented = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Preview text for the entry. When an original file is present, its decoded recovery
    /// metadata is shown, formatted if it parses as a top-level JSON object; otherwise the
    /// stored JSON is shown indented.
    /// </summary>
    public string GetPreview()
    {
        // The original file takes precedence: when both it and Json are set, Json is never shown.
        if (OriginalFile is not null)
        {
            string text = RecoveredElementJsonScanner.DecodeRecoveryMetadata(OriginalFile);

            // Only a top-level JSON object is reformatted; any other decoded text, such as an
            // array or non-JSON, is returned exactly as decoded.
            if (RecoveredElementJsonScanner.TryParseTopLevelObject(text) is JsonNode node)
                return node.ToJsonString(s_indented);

            return text;
        }

        // A missing Json yields the literal text "null" rather than an empty string, so the
        // preview pane always has visible content.
        return Json?.ToJsonString(s_indented) ?? "null";
    }
}

/// <summary>Why an item could not be displayed.</summary>
internal enum UndisplayableDataKind
{
    TypeNotFound,
    DeserializationFailed,
    UnmigratedLegacyContent,
    UnknownMembers,
    UnknownAnimations,
    UnknownExpressions,
    LossyEasing,
}

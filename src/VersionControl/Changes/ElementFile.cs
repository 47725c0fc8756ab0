/*
 * Pairs a saved element file's path with its parsed JSON root and Id. TryRead yields null when the
 * bytes don't parse or carry no Id.
 */
using System.Text.Json.Nodes;

namespace Beutl.Editor.VersionControl.Changes;

/// <summary>
/// 1つの .belement ファイル。
/// </summary>
internal sealed record ElementFile(string Path, Guid Id, JsonObject Root)
{
    public static ElementFile? TryRead(string path, byte[] bytes)
    {
        if (PersistedJson.TryParseProjectFile(bytes) is not { } root)
            return null;

        return PersistedJson.TryGetId(root, out var id)
            ? new ElementFile(path, id, root)
            : null;
    }
}

/*
 * Detects meaningful changes between two project snapshots by walking the sorted union of file
 * paths and skipping any whose bytes are identical. Scene and element files are parsed and kept
 * for structural comparison. Every other path, and any scene or element file that fails to parse,
 * is reported as a plain file change. Element files are then paired by Id and classified, and
 * scene pairs are classified against a lookup of the parsed element files. GroupByScene attaches
 * each element change to the scene whose folder most deeply contains it and puts the rest into
 * per-folder groups.
 */
using System.Text.Json.Nodes;

namespace Beutl.Editor.VersionControl.Changes;

// Beutl プロジェクト内部形式のスナップショット同士から、意味のある変更を抽出する。
internal sealed class ProjectChangeDetector
{
    public ProjectChangeSet Detect(
        ProjectFileSnapshot oldSide,
        ProjectFileSnapshot newSide,
        ProjectChangeContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(oldSide);
        ArgumentNullException.ThrowIfNull(newSide);
        ArgumentNullException.ThrowIfNull(context);

        var otherFiles = new List<OtherFileChange>();
        var oldElementFiles = new List<ElementFile>();
        var newElementFiles = new List<ElementFile>();
        // Holds every changed scene path with its parsed old and new object; either side is null
        // when the file is absent on that side.
        var changedScenes = new List<(string Path, JsonObject? Old, JsonObject? New)>();

        foreach (string path in GetPaths(oldSide, newSide))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A path stored with null bytes on one side is treated as absent there, and since
            // GetPaths only collects paths that have bytes on at least one side, old and new
            // cannot both be null here.
            byte[]? oldBytes = oldSide.Files.GetValueOrDefault(path);
            byte[]? newBytes = newSide.Files.GetValueOrDefault(path);
            if (oldBytes is not null && newBytes is not null && oldBytes.AsSpan().SequenceEqual(newBytes))
            {
                continue;
            }

            FileChangeStatus status = oldBytes is null
                ? FileChangeStatus.Added
                : newBytes is null ? FileChangeStatus.Deleted : FileChangeStatus.Modified;

            if (HasExtension(path, "scene"))
            {
                JsonObject? oldScene = oldBytes is null ? null : PersistedJson.TryParseProjectFile(oldBytes);
                JsonObject? newScene = newBytes is null ? null : PersistedJson.TryParseProjectFile(newBytes);
                // && binds tighter than ||, so this reads as: the file existed on some side but
                // could not be parsed there; such a file falls back to the other-files list with
                // the flag set to true.
                if (oldBytes is not null && oldScene is null || newBytes is not null && newScene is null)
                {
                    otherFiles.Add(new OtherFileChange(path, status, true));
                }
                else
                {
                    changedScenes.Add((path, oldScene, newScene));
                }

                continue;
            }

            if (!HasExtension(path, "belm"))
            {
                otherFiles.Add(new OtherFileChange(path, status, IsText(path)));
                continue;
            }

            ElementFile? oldFile = oldBytes is null ? null : ElementFile.TryRead(path, oldBytes);
            ElementFile? newFile = newBytes is null ? null : ElementFile.TryRead(path, newBytes);
            if (oldBytes is not null && oldFile is null || newBytes is not null && newFile is null)
            {
                otherFiles.Add(new OtherFileChange(path, status, true));
            }
            else
            {
                // An element file absent on one side is not added, so PairById later pairs it with
                // null on that side.
                if (oldFile is not null)
                {
                    oldElementFiles.Add(oldFile);
                }

                if (newFile is not null)
                {
                    newElementFiles.Add(newFile);
                }
            }
        }

        var elementChanges = new List<ElementChanges>();
        foreach ((ElementFile? oldElement, ElementFile? newElement) in PairById(oldElementFiles, newElementFiles))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null result means the pair had no meaningful change.
            ElementChanges? changes = ElementChangeClassifier.Classify(oldElement, newElement);
            if (changes is not null)
            {
                elementChanges.Add(changes);
            }
        }

        var elements = new ElementFileLookup(
            oldSide,
            newSide,
            ByPath(oldElementFiles),
            ByPath(newElementFiles));

        var sceneItems = new Dictionary<string, IReadOnlyList<ProjectChange>>(StringComparer.Ordinal);
        // Copied so that scenes found only in the snapshot can be appended without touching the
        // context.
        List<SceneDescriptor> scenes = context.Scenes.ToList();
        HashSet<string> knownScenePaths = context.Scenes
            .Select(scene => NormalizePath(scene.ScenePath))
            .ToHashSet(StringComparer.Ordinal);
        foreach ((string path, JsonObject? oldScene, JsonObject? newScene) in changedScenes)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // コンテキストに無い .scene もシーンとして扱う。
            if (knownScenePaths.Add(path))
            {
                // The name comes from the scene's Name field, preferring the new side, or else
                // from the file name without its extension.
                scenes.Add(new SceneDescriptor(path, GetSceneName(path, newScene ?? oldScene)));
            }

            // Added or deleted scenes are not classified here; the whole-scene statuses below
            // handle them.
            if (oldScene is null || newScene is null)
            {
                continue;
            }

            IReadOnlyList<ProjectChange>? changes = SceneChangeClassifier.Classify(oldScene, newScene, path, elements);
            if (changes is { Count: > 0 })
            {
                sceneItems[path] = changes;
            }
        }

        var wholeSceneStatuses = new Dictionary<string, FileChangeStatus>(StringComparer.Ordinal);
        // Unparsable scenes were already routed to the other files, so a null scene here means the
        // file did not exist on that side.
        foreach ((string path, JsonObject? oldScene, JsonObject? newScene) in changedScenes)
        {
            if (oldScene is null && newScene is not null)
            {
                wholeSceneStatuses[path] = FileChangeStatus.Added;
            }
            else if (oldScene is not null && newScene is null)
            {
                wholeSceneStatuses[path] = FileChangeStatus.Deleted;
            }
        }

        IReadOnlyList<SceneChanges> scenesResult = GroupByScene(elementChanges, scenes, sceneItems, wholeSceneStatuses);
        return new ProjectChangeSet(scenesResult, otherFiles);
    }

    private static Dictionary<string, ElementFile> ByPath(List<ElementFile> files)
    {
        var result = new Dictionary<string, ElementFile>(StringComparer.Ordinal);
        foreach (ElementFile file in files)
        {
            // When two files share a path, only the first one is kept.
            result.TryAdd(file.Path, file);
        }

        return result;
    }

    private static string GetSceneName(string path, JsonObject? scene)
    {
        string? name = scene is null ? null : PersistedJson.GetString(scene, "Name");
        return string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(path) : name;
    }

    private static string NormalizePath(string path)
    {
        return path.Replace('\\', '/');
    }

    /// <summary>
    /// An ordinal sorted set gives a stable processing order and merges paths present on both
    /// sides.
    /// </summary>
    private static SortedSet<string> GetPaths(ProjectFileSnapshot oldSide, ProjectFileSnapshot newSide)
    {
        var paths = new SortedSet<string>(StringComparer.Ordinal);
        foreach ((string path, byte[]? bytes) in oldSide.Files)
        {
            if (bytes is not null)
            {
                paths.Add(path);
            }
        }

        foreach ((string path, byte[]? bytes) in newSide.Files)
        {
            if (bytes is not null)
            {
                paths.Add(path);
            }
        }

        return paths;
    }

    internal static bool IsDocument(string path)
    {
        return HasExtension(path, "scene") || HasExtension(path, "belm");
    }

    private static bool HasExtension(string path, string extension)
    {
        // The extension must be preceded by a dot and be shorter than the path: "a.scene" matches,
        // while "scene" and "myscene" do not; case is ignored.
        return path.Length > extension.Length
            && path[^(extension.Length + 1)] == '.'
            && path.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsText(string path)
    {
        // Only the file name after the last slash is tested, so a path without slashes is tested
        // whole.
        string name = path[(path.LastIndexOf('/') + 1)..];
        return ProjectPathRules.DocumentExtensions.Any(extension => name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            || (name.EndsWith(".palettes.json", StringComparison.Ordinal)
                || name == "media-fingerprints.json"
                || name == ".gitignore"
                || name == ".gitattributes");
    }

    private static IEnumerable<(ElementFile? Old, ElementFile? New)> PairById(
        List<ElementFile> oldFiles,
        List<ElementFile> newFiles)
    {
        ILookup<Guid, ElementFile> oldById = oldFiles.ToLookup(file => file.Id);
        ILookup<Guid, ElementFile> newById = newFiles.ToLookup(file => file.Id);
        // Distinct keeps first-seen order, so ids from the old side come first.
        IEnumerable<Guid> ids = oldFiles.Concat(newFiles).Select(file => file.Id).Distinct();

        foreach (Guid id in ids)
        {
            List<ElementFile> olds = oldById[id].ToList();
            List<ElementFile> news = newById[id].ToList();

            // 同じパスに残っている要素から先に対にする。
            // 残りは出現順に対にする。
            foreach (ElementFile oldFile in olds.ToArray())
            {
                // The loop runs over a copy of olds, so removing matched entries inside it is
                // allowed.
                ElementFile? sameLocation = news.Find(newFile => newFile.Path == oldFile.Path);
                if (sameLocation is null)
                {
                    continue;
                }

                olds.Remove(oldFile);
                news.Remove(sameLocation);
                yield return (oldFile, sameLocation);
            }

            // Leftover files are paired by index, and entries beyond the shorter list pair with
            // null; for example, old files at A and B with new files at B and C yield (B, B) first
            // and then (A, C).
            for (int i = 0; i < Math.Max(olds.Count, news.Count); i++)
            {
                yield return (i < olds.Count ? olds[i] : null, i < news.Count ? news[i] : null);
            }
        }
    }

    private static List<SceneChanges> GroupByScene(
        List<ElementChanges> elements,
        IReadOnlyList<SceneDescriptor> scenes,
        Dictionary<string, IReadOnlyList<ProjectChange>> sceneItems,
        Dictionary<string, FileChangeStatus> wholeSceneStatuses)
    {
        // Each scene's folder is computed once and indexed like scenes, so grouped[i] collects the
        // element changes for scenes[i].
        string[] sceneFolders = scenes.Select(scene => GetFolder(NormalizePath(scene.ScenePath))).ToArray();
        var grouped = new List<ElementChanges>?[scenes.Count];
        var orphanFolders = new SortedDictionary<string, List<ElementChanges>>(StringComparer.Ordinal);

        foreach (ElementChanges element in elements)
        {
            int scene = FindScene(element.ElementPath, sceneFolders);
            if (scene >= 0)
            {
                List<ElementChanges> changes = grouped[scene] ?? [];
                grouped[scene] = changes;
                changes.Add(element);
            }
            else
            {
                // Element changes under no scene folder are grouped by their own folder, and the
                // SortedDictionary keeps those groups in ordinal folder order.
                string folder = GetFolder(element.ElementPath);
                if (!orphanFolders.TryGetValue(folder, out List<ElementChanges>? changes))
                {
                    orphanFolders[folder] = changes = [];
                }

                changes.Add(element);
            }
        }

        var result = new List<SceneChanges>();

        for (int i = 0; i < scenes.Count; i++)
        {
            string scenePath = NormalizePath(scenes[i].ScenePath);
            IReadOnlyList<ProjectChange> items = sceneItems.GetValueOrDefault(scenePath) ?? [];
            // The added or removed marker is produced only when the scene has neither element
            // changes nor classified items.
            if (grouped[i] is null
                && items.Count == 0
                && wholeSceneStatuses.TryGetValue(scenePath, out FileChangeStatus status))
            {
                bool added = status == FileChangeStatus.Added;
                items =
                [
                    new ProjectChange(
                        added ? ProjectChangeKind.SceneAdded : ProjectChangeKind.SceneRemoved,
                        added ? Language.Strings.VersionChange_SceneAdded : Language.Strings.VersionChange_SceneRemoved,
                        scenes[i].Name,
                        null,
                        null,
                        null,
                        [],
                        null,
                        null,
                        null,
                        1),
                ];
            }

            // Scenes with nothing to report are left out of the result.
            if (grouped[i] is not null || items.Count > 0)
            {
                result.Add(new SceneChanges(
                    scenes[i].ScenePath,
                    scenes[i].Name,
                    items,
                    Sort(grouped[i] ?? [])));
            }
        }

        foreach (KeyValuePair<string, List<ElementChanges>> orphan in orphanFolders)
        {
            string path = orphan.Key;
            List<ElementChanges> changes = orphan.Value;
            // Orphan groups follow the scenes and are named after the last segment of their
            // folder; an orphan at the root has an empty folder and an empty name.
            result.Add(new SceneChanges(
                path,
                path[(path.LastIndexOf('/') + 1)..],
                [],
                Sort(changes)));
        }

        return result;
    }

    private static int FindScene(string path, string[] sceneFolders)
    {
        // ディレクトリの包含関係に基づいて決める。最も深いフォルダーを採る。
        int best = -1;
        for (int i = 0; i < sceneFolders.Length; i++)
        {
            string folder = sceneFolders[i];
            // && binds before ||: a scene at the root, with an empty folder, contains every path;
            // otherwise the character after the folder prefix must be a slash, so folder "a"
            // matches "a/x.belm" but not "ab/x.belm".
            if (folder.Length == 0
                || path.Length > folder.Length && path[folder.Length] == '/'
                && path.StartsWith(folder, StringComparison.Ordinal))
            {
                // The longest folder wins and ties keep the earlier scene; with folders "a" and
                // "a/b", the path "a/b/c.belm" goes to "a/b".
                if (best < 0 || folder.Length > sceneFolders[best].Length)
                {
                    best = i;
                }
            }
        }

        return best;
    }

    private static string GetFolder(string path)
    {
        int slash = path.LastIndexOf('/');
        // A path without a slash lies in the root, which is given as the empty string.
        return slash < 0 ? string.Empty : path[..slash];
    }

    private static List<ElementChanges> Sort(List<ElementChanges> elements)
    {
        // Orders by start time, then by layer, with name and Id as tiebreakers.
        return elements
            .OrderBy(element => element.Start)
            .ThenBy(element => element.Layer)
            .ThenBy(element => element.Name, StringComparer.Ordinal)
            .ThenBy(element => element.ElementId)
            .ToList();
    }
}

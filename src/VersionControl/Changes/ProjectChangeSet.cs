/*
 * Records that describe a project's changes. A change set holds per-scene groups, each with
 * scene-level items and element changes, plus changes to other files.
 */
using Beutl.ProjectSystem;

namespace Beutl.Editor.VersionControl.Changes;

internal sealed record SceneDescriptor(string ScenePath, string Name);

internal sealed record ProjectChangeContext(IReadOnlyList<SceneDescriptor> Scenes);

internal sealed record ProjectChangeSet(
    IReadOnlyList<SceneChanges> Scenes,
    IReadOnlyList<OtherFileChange> OtherFiles)
{
    public bool IsEmpty => Scenes.Count == 0 && OtherFiles.Count == 0;
}

internal sealed record SceneChanges(
    string ScenePath, string SceneName,
    IReadOnlyList<ProjectChange> SceneItems,
    IReadOnlyList<ElementChanges> Elements);

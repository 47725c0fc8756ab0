using Beutl.Media;

namespace Beutl.Editor.VersionControl.Changes;

/// <summary>変更のあった要素と、その中の項目の変化。</summary>
internal sealed record ElementChanges(
    System.Guid ElementId,
    ElementChangeStatus Status,
    string Name,
    string ElementPath,
    int Layer,
    MediaTime Start,
    MediaTime Length,
    Color AccentColor,
    IReadOnlyList<ProjectChange> Items);

namespace Beutl.Editor.VersionControl.Changes;

/// <summary>What kind of change a <see cref="ProjectChange"/> reports.</summary>
internal enum ProjectChangeKind
{
    SceneAdded,
    SceneRemoved,
    SceneSettingChanged,
    LayerSettingChanged,
    GroupChanged,
    ElementInclusionChanged,
    ElementSettingChanged,
    Moved,
    Trimmed,
    PropertyChanged,
    ObjectAdded,
    ObjectRemoved,
    ObjectReordered,
    ObjectReplaced,
    AnimationAdded,
    AnimationRemoved,
    KeyFrameAdded,
    KeyFrameRemoved,
    KeyFrameMoved,
    KeyFrameValueChanged,
    KeyFrameEasingChanged,
    ExpressionSet,
    ExpressionRemoved,
    ExpressionChanged,
    NodeGraphChanged,
    MarkerAdded,
    MarkerRemoved,
    MarkerMoved,
    MarkerChanged,
}

/// <summary>How a file other than an element changed.</summary>
internal enum FileChangeStatus
{
    Added,
    Modified,
    Deleted,
}

/// <summary>How an element changed.</summary>
internal enum ElementChangeStatus
{
    Added,
    Modified,
    Removed,
}

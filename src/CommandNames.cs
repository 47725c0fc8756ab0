namespace Beutl.Editor;

/// <summary>The names of undoable commands, as the history shows them.</summary>
internal static class CommandNames
{
    public const string AutoSplitBySilence = nameof(AutoSplitBySilence);
    public const string AutoSplitByCuts = nameof(AutoSplitByCuts);
    public const string AddMarker = nameof(AddMarker);
}

using System.Diagnostics.CodeAnalysis;

namespace Beutl.Editor;

/// <summary>
/// Lightweight snapshot of the undo/redo stack state suitable for binding in UI.
/// Does not expose the concrete history wrapper types.
/// </summary>
[SuppressMessage("Design", "CA1067:Override Object.Equals(object) when implementing IEquatable<T>", Justification = "<Pending>")]
public readonly record struct HistoryState(
    bool CanUndo,
    bool CanRedo,
    int UndoCount,
    int RedoCount);

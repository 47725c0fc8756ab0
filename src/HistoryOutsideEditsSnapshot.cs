/*
 * Groups undo and redo transaction arrays with outside-edit snapshots and self-edit index,
 * sequence and count values.
 */
namespace Beutl.Editor;

internal sealed record HistoryOutsideEditsSnapshot(
    HistoryTransaction[] Undo,
    HistoryTransaction[] Redo,
    HistoryTransactionSnapshot[] OutsideEdits,
    int LastSelfUndoIndex,
    long? LastCommittedSelfSequence,
    int UndoneSelfEditsCount);

/*
 * Pairs a history transaction with a flag marking it as pending.
 */
namespace Beutl.Editor;

internal readonly record struct HistoryTransactionSnapshot(HistoryTransaction Transaction, bool IsPending);

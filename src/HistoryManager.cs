/*
 * Keeps the undo and redo stacks of one editing session. Model changes made inside
 * ExecuteInTransaction reach the manager through RecordChange and form one transaction, tagged with
 * the ambient HistoryOrigin and a sequence number; a transaction whose action throws is rolled back.
 */
using Beutl.Editor.Operations;

namespace Beutl.Editor;

/// <summary>One undoable step: the operations recorded together, who made them and in what order.</summary>
public sealed class HistoryTransaction(string? name, HistoryOrigin origin, long sequence)
{
    private readonly List<ChangeOperation> _operations = [];

    public string? Name { get; } = name;

    public HistoryOrigin Origin { get; } = origin;

    public long Sequence { get; } = sequence;

    public IReadOnlyList<ChangeOperation> Operations => _operations;

    internal void Add(ChangeOperation operation) => _operations.Add(operation);

    /// <summary>Undoes from the last operation back; a failure re-applies what was undone, so the model is as before.</summary>
    internal void Undo() => Replay(_operations.Count - 1, -1, -1, op => op.Undo(), op => op.Redo());

    internal void Redo() => Replay(0, _operations.Count, 1, op => op.Redo(), op => op.Undo());

    private void Replay(int start, int end, int step, Action<ChangeOperation> apply, Action<ChangeOperation> revert)
    {
        int i = start;
        try
        {
            for (; i != end; i += step) apply(_operations[i]);
        }
        catch (Exception exception)
        {
            for (i -= step; i != start - step; i -= step) revert(_operations[i]);
            throw new HistoryReplayException(exception);
        }
    }
}

public sealed class HistoryManager
{
    [ThreadStatic]
    private static HistoryManager? t_recording;

    private readonly Stack<HistoryTransaction> _undo = new();
    private readonly Stack<HistoryTransaction> _redo = new();
    private readonly OperationSequenceGenerator _sequence = new();
    private HistoryTransaction? _pending;
    private int _suppressed;

    public HistoryState State => new(_undo.Count > 0, _redo.Count > 0, _undo.Count, _redo.Count);

    public IEnumerable<HistoryTransaction> UndoTransactions => _undo;

    /// <summary>Called by the model for each change; kept when a manager is recording on this thread.</summary>
    internal static void RecordChange(ChangeOperation operation)
    {
        if (t_recording is { _suppressed: 0, _pending: { } pending }) pending.Add(operation);
    }

    /// <summary>
    /// Runs <paramref name="action"/> and keeps the model changes it makes as one transaction. A nested
    /// call joins the outer transaction. If the action throws, its changes are undone and the exception
    /// goes on.
    /// </summary>
    public void ExecuteInTransaction(Action action, string? name = null, CancellationToken cancellationToken = default)
    {
        if (_pending is not null)
        {
            action();
            return;
        }

        HistoryManager? previous = t_recording;
        t_recording = this;
        _pending = new HistoryTransaction(name, HistoryOriginScope.CurrentOrUser, _sequence.GetNext());
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            action();
            Commit(_pending);
        }
        catch
        {
            HistoryTransaction failed = _pending;
            _pending = null;
            failed.Undo();
            throw;
        }
        finally
        {
            _pending = null;
            t_recording = previous;
        }
    }

    /// <summary>Records a change that the caller has already made, as its own step or as part of the running transaction.</summary>
    public void Record(Action undo, Action redo, string? name = null)
    {
        var operation = new DelegateOperation(undo, redo);
        if (_suppressed > 0) return;
        if (_pending is not null)
        {
            _pending.Add(operation);
            return;
        }

        var transaction = new HistoryTransaction(name, HistoryOriginScope.CurrentOrUser, _sequence.GetNext());
        transaction.Add(operation);
        Commit(transaction);
    }

    /// <summary>While the returned scope lives, changes are made without being recorded.</summary>
    public IDisposable SuppressRecording()
    {
        _suppressed++;
        return new Scope(this);
    }

    /// <summary>Drops a step whose changes were taken back outside the history from both the undo and redo stacks.</summary>
    internal void Discard(HistoryTransaction transaction)
    {
        foreach (Stack<HistoryTransaction> stack in (Stack<HistoryTransaction>[])[_undo, _redo])
        {
            HistoryTransaction[] kept = [.. stack.Where(item => item != transaction).Reverse()];
            stack.Clear();
            foreach (HistoryTransaction item in kept) stack.Push(item);
        }
    }

    public bool Undo() => Move(_undo, _redo, transaction => transaction.Undo());

    public bool Redo() => Move(_redo, _undo, transaction => transaction.Redo());

    private bool Move(Stack<HistoryTransaction> from, Stack<HistoryTransaction> to, Action<HistoryTransaction> replay)
    {
        if (!from.TryPeek(out HistoryTransaction? transaction)) return false;
        replay(transaction);
        to.Push(from.Pop());
        return true;
    }

    private void Commit(HistoryTransaction transaction)
    {
        if (transaction.Operations.Count == 0) return;
        _undo.Push(transaction);
        _redo.Clear();
    }

    private sealed class Scope(HistoryManager owner) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            owner._suppressed--;
        }
    }
}

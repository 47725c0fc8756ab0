/*
 * Runs queued delegates on one background thread. Enqueue adds each item under a lock and then
 * releases the semaphore once, and Run waits on that semaphore before each dequeue, so every
 * release pays for exactly one item. InvokeAsync wraps a delegate so that its result, exception or
 * cancellation reaches the returned task.
 */
namespace Beutl.Threading;

public enum DispatchPriority
{
    Low,
    Medium,
    High
}

/// <summary>Runs work items one at a time on its own thread, higher priority first, in order within a priority.</summary>
public sealed class Dispatcher
{
    /// <summary>
    /// Keys compare priority first and sequence second, and the smallest key leaves first.
    /// </summary>
    private readonly PriorityQueue<Action, (int, long)> _queue = new();
    private readonly SemaphoreSlim _signal = new(0);
    private long _sequence;

    public Dispatcher(string name)
    {
        var thread = new Thread(Run) { IsBackground = true, Name = name };
        thread.Start();
    }

    public Task<T> InvokeAsync<T>(Func<T> func, DispatchPriority priority = DispatchPriority.Medium, CancellationToken cancellationToken = default)
    {
        // Continuations run asynchronously, so code that awaits the task does not run on the
        // dispatcher thread inside this item.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(() =>
        {
            // The token is checked only when the item comes up. A cancel after that point counts
            // only if func throws with this same token.
            if (cancellationToken.IsCancellationRequested)
            {
                completion.TrySetCanceled(cancellationToken);
                return;
            }

            try
            {
                completion.TrySetResult(func());
            }
            catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
            {
                completion.TrySetCanceled(cancellationToken);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }, priority);
        return completion.Task;
    }

    public Task InvokeAsync(Action action, DispatchPriority priority = DispatchPriority.Medium, CancellationToken cancellationToken = default)
        => InvokeAsync(() =>
        {
            action();
            return true;
        }, priority, cancellationToken);

    /// <summary>Queues <paramref name="action"/> without waiting for it.</summary>
    public void Dispatch(Action action, DispatchPriority priority = DispatchPriority.Medium) => Enqueue(action, priority);

    private void Enqueue(Action action, DispatchPriority priority)
    {
        // Priority is negated so that High (2, key -2) sorts before Low (0, key 0). _sequence is
        // read and bumped under the lock, which keeps first-in order within a priority.
        lock (_queue) _queue.Enqueue(action, (-(int)priority, _sequence++));
        _signal.Release();
    }

    private void Run()
    {
        while (true)
        {
            _signal.Wait();
            Action action;
            lock (_queue) action = _queue.Dequeue();
            action();
        }
    }
}

/*
 * Returns atomically increasing sequence numbers, starting at 1, across threads.
 */
using System.Threading;

namespace Beutl.Editor;

public sealed class OperationSequenceGenerator
{
    private long _current;

    public long GetNext()
    {
        return Interlocked.Increment(ref _current);
    }
}

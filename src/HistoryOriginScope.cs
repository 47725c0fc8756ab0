/*
 * Keeps an ambient HistoryOrigin in an AsyncLocal, so a value set by Enter flows into awaited work
 * that starts afterwards, and readers can fall back to User when none is set. Enter swaps in the
 * new origin and returns a Scope that restores the previous one, so nested scopes unwind in
 * reverse order.
 */
using System.Threading;

namespace Beutl.Editor;

/// <summary>
/// Propagates the current <see cref="HistoryOrigin"/> through async/await boundaries so
/// nested code (e.g. ProjectItem mutations triggered by an MCP command) tags the history
/// records it produces without every call site threading the origin through parameters.
/// </summary>
internal static class HistoryOriginScope
{
    private static readonly AsyncLocal<HistoryOrigin?> s_current = new();

    /// <summary>The origin in effect for the current async context, or <c>null</c> if none.</summary>
    internal static HistoryOrigin? Current => s_current.Value;

    /// <summary>The origin in effect, falling back to <see cref="HistoryOrigin.User"/>.</summary>
    internal static HistoryOrigin CurrentOrUser => s_current.Value ?? HistoryOrigin.User;

    /// <summary>
    /// Enters an origin scope. The returned <see cref="IDisposable"/> restores the previous
    /// origin when disposed. An <c>await using</c>/<c>using</c> is required for the restore
    /// to be observed correctly across suspension points.
    /// </summary>
    internal static IDisposable Enter(HistoryOrigin origin)
    {
        // The prior value, which may be null, is captured before being overwritten so that
        // disposal can restore it.
        HistoryOrigin? previous = s_current.Value;
        s_current.Value = origin;
        return new Scope(previous);
    }

    private sealed class Scope(HistoryOrigin? previous) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // A second Dispose does nothing, so disposing twice cannot overwrite an origin set by
            // a later scope.
            if (_disposed) return;
            _disposed = true;
            s_current.Value = previous;
        }
    }
}

/*
 * Shared expressions return their captured value on every call; progress expressions wrap the
 * context time into one loop of the duration and pass that fraction to a caller-supplied function.
 */
using Beutl.Language;
using Beutl.ProjectSystem;
using Beutl.Rendering;

namespace Beutl.Editor.Services.LibraryThumbnails;

internal sealed class SharedValueExpression<T>(T value) : IExpression<T>
{
    public string ExpressionString => string.Empty;

    public T Evaluate(ExpressionContext context) => value;

    public bool Validate(out string? error)
    {
        error = null;
        return true;
    }
}

public sealed class LibraryThumbnailContext
{
    private sealed class ProgressExpression<T>(Func<float, T> valueAt, MediaTime duration) : IExpression<T>
    {
        public string ExpressionString => string.Empty;

        public T Evaluate(ExpressionContext context)
        {
            double totalSeconds = duration.ToSeconds();
            double elapsedSeconds = context.Time.ToSeconds();
            // The second modulo pulls negative times into range: -1 s over 4 s gives -1, then 3,
            // so 0.75; a non-positive duration yields 0 rather than dividing by zero.
            double progress = totalSeconds > 0d
                ? (((elapsedSeconds % totalSeconds) + totalSeconds) % totalSeconds) / totalSeconds
                : 0d;
            return valueAt((float)progress);
        }

        public bool Validate(out string? error)
        {
            error = null;
            return true;
        }
    }
}

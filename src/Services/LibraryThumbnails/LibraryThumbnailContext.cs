/*
 * Gives a thumbnail recipe its subject drawable, picture size and clip duration, plus helpers for
 * scaling distances and animating properties. Animate puts in an expression that turns the
 * evaluation time into a 0–1 loop progress for the caller's function.
 */
using Beutl.Graphics;

namespace Beutl.Editor.Services.LibraryThumbnails;

public sealed class LibraryThumbnailContext
{
    // Kept at 1,080 pixels so the same recipe produces comparable pictures at every resolution.
    private const float ReferenceSize = 1080;

    internal LibraryThumbnailContext(Drawable subject, MediaTime duration, Size size)
    {
        Subject = subject;
        Duration = duration;
        Size = size;
    }

    public Drawable Subject { get; }

    // The picture size of the generated thumbnail.
    public Size Size { get; }

    public MediaTime Duration { get; }

    // Converts a distance given in 1,080-pixel units to the picture size of this thumbnail.
    public float Scale(float value) => value * float.Min(Size.Width, Size.Height) / ReferenceSize;

    /// <summary>
    /// Replaces any existing expression on the property, so the value then depends only on time and
    /// repeats every Duration.
    /// </summary>
    public void Animate<T>(IExpressionProperty<T> property, Func<float, T> valueAt)
    {
        ArgumentNullException.ThrowIfNull(property);
        ArgumentNullException.ThrowIfNull(valueAt);
        property.Expression = new ProgressExpression<T>(valueAt, Duration);
    }

    // Travels from 0 to 1 and back so the last motion thumbnail frame continues seamlessly.
    public static float Wave(float progress)
        => 0.5f - (0.5f * MathF.Cos(progress * 2f * MathF.PI));

    private sealed class ProgressExpression<T> : IExpression<T>
    {
        private readonly Func<float, T> _valueAt;
        private readonly MediaTime _duration;

        public ProgressExpression(Func<float, T> valueAt, MediaTime duration)
        {
            _valueAt = valueAt;
            _duration = duration;
        }

        public string ExpressionString => string.Empty;

        public T Evaluate(ExpressionContext context)
        {
            double duration = _duration.ToSeconds();
            double time = context.Time.ToSeconds();
            // Wraps the time into [0, duration) even when it is negative, then normalises it. For
            // example, with a duration of 2 s, a time of -0.5 s becomes -0.5, then 1.5, then 0.75.
            // A zero or negative duration pins progress at 0.
            double progress = duration > 0 ? ((time % duration) + duration) % duration / duration : 0;
            return _valueAt((float)progress);
        }

        public bool Validate(out string? error)
        {
            error = null;
            return true;
        }
    }
}

/*
 * Wraps a fixed value as an expression: Evaluate ignores its context and returns the stored value,
 * the expression string is empty, and validation always passes.
 */
namespace Beutl.Editor.Services.LibraryThumbnails;

/// <summary>
/// A value expression with a fixed result: neither dynamic nor dependent on anything.
/// </summary>
internal sealed class SharedValueExpression<T> : IExpression<T>
{
    private T _value;

    public SharedValueExpression(T value)
    {
        _value = value;
    }

    public string ExpressionString => string.Empty;

    public T Evaluate(ExpressionContext context) => _value;

    public bool Validate(out string? error)
    {
        error = null;
        return true;
    }
}

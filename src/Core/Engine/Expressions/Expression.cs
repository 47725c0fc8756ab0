namespace Beutl.Engine.Expressions;

/// <summary>What an expression is evaluated at.</summary>
public sealed class ExpressionContext(MediaTime time)
{
    public MediaTime Time { get; } = time;
}

/// <summary>A script that computes a property's value; its text may name other objects by id.</summary>
public interface IExpression
{
    string ExpressionString { get; }

    bool Validate(out string? error);
}

public interface IExpression<T> : IExpression
{
    T Evaluate(ExpressionContext context);
}

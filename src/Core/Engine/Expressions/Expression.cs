namespace Beutl.Engine.Expressions;

/// <summary>What an expression is evaluated at.</summary>
public sealed class ExpressionContext(MediaTime time)
{
    public MediaTime Time { get; } = time;

    /// <summary>The object whose property the expression computes, from which references are looked up.</summary>
    public ICoreObject? Owner { get; init; }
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

/// <summary>An expression that stands for another object, or for one of its properties.</summary>
public interface IReferenceExpression : IExpression
{
    Guid ObjectId { get; }

    string? PropertyPath { get; }

    bool HasPropertyPath => !string.IsNullOrEmpty(PropertyPath);
}

/// <summary>The object with <see cref="ObjectId"/>, or the value of its property named <see cref="PropertyPath"/>.</summary>
public sealed class ReferenceExpression<T>(Guid objectId, string? propertyPath = null) : IExpression<T>, IReferenceExpression
{
    public Guid ObjectId { get; } = objectId;

    public string? PropertyPath { get; } = propertyPath;

    public string ExpressionString => PropertyPath is null ? $"{ObjectId}" : $"{ObjectId}.{PropertyPath}";

    /// <summary>The referenced value, or the type's default when the object or property is not found.</summary>
    public T Evaluate(ExpressionContext context)
    {
        ICoreObject? target = context.Owner is null ? null : ReferenceScope.Find(context.Owner, ObjectId);
        object? value = PropertyPath is null
            ? target
            : (target as EngineObject)?.Properties.FirstOrDefault(p => string.Equals(p.Name, PropertyPath, StringComparison.OrdinalIgnoreCase))?.Value;
        return value is T result ? result : default!;
    }

    public bool Validate(out string? error)
    {
        error = null;
        return true;
    }
}

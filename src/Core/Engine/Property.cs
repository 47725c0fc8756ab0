using System.Reactive.Linq;
using Beutl.Animation;
using Beutl.Editor;
using Beutl.Editor.Operations;
using Beutl.Engine.Expressions;
using Beutl.NodeGraph;

namespace Beutl;

/// <summary>A named value of a model object.</summary>
public interface IProperty
{
    string Name { get; }

    Type ValueType { get; }

    object? Value { get; set; }

    object? DefaultValue { get; }
}

public interface IProperty<T> : IProperty
{
    new T Value { get; set; }

    /// <summary>The present value, then each new value.</summary>
    IObservable<T> GetObservable();
}

/// <summary>A property that holds a list of children.</summary>
public interface IListProperty<T> : IList<T>;

/// <summary>A property whose value an expression may compute instead.</summary>
public interface IExpressionProperty : IProperty
{
    IExpression? Expression { get; set; }

    bool IsAnimatable { get; }

    bool HasExpression => Expression is not null;
}

public interface IExpressionProperty<T> : IExpressionProperty, IProperty<T>
{
    new IExpression<T>? Expression { get; set; }
}

/// <summary>The time at which property values are read.</summary>
public sealed class EvaluationContext(MediaTime time)
{
    public MediaTime Time { get; } = time;
}

public static class PropertyEvaluation
{
    /// <summary>The value at the context's time: the expression's result when one is set, else the value.</summary>
    public static T Evaluate<T>(this IExpressionProperty<T> property, EvaluationContext context)
        => property.Expression is { } expression
            ? expression.Evaluate(new ExpressionContext(context.Time) { Owner = (property as IOwnedProperty)?.Owner })
            : property.Value;
}

internal interface IOwnedProperty
{
    CoreObject? Owner { get; set; }
}

/// <summary>
/// The value holder behind every model property. A change is recorded as an undoable operation on the
/// history manager that is recording at the time, and a value that is itself a model object becomes
/// the owner's child.
/// </summary>
public sealed class Property<T>(string name, T defaultValue, bool isAnimatable = false)
    : IExpressionProperty<T>, IOwnedProperty, IAnimatablePropertyAdapter, INodePropertyAdapter
{
    private T _value = defaultValue;
    private IExpression<T>? _expression;
    private Action<T>? _changed;

    public string Name { get; } = name;

    public Type ValueType => typeof(T);

    public T DefaultValue { get; } = defaultValue;

    public bool IsAnimatable { get; } = isAnimatable;

    public CoreObject? Owner { get; set; }

    public T Value
    {
        get => _value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            T old = _value;
            Set(value);
            HistoryManager.RecordChange(new UpdatePropertyValueOperation<T>(this, old, value));
        }
    }

    public IExpression<T>? Expression
    {
        get => _expression;
        set
        {
            if (ReferenceEquals(_expression, value)) return;
            IExpression<T>? old = _expression;
            _expression = value;
            HistoryManager.RecordChange(new DelegateOperation(() => _expression = old, () => _expression = value));
        }
    }

    /// <summary>The key frames that drive the value over time, if any.</summary>
    public IKeyFrameAnimation? Animation { get; set; }

    public IObservable<T> GetObservable() => Observable.Create<T>(observer =>
    {
        observer.OnNext(_value);
        _changed += observer.OnNext;
        return () => _changed -= observer.OnNext;
    });

    /// <summary>Sets the value without recording it, as undo and redo do.</summary>
    internal void Set(T value)
    {
        Owner?.Release(_value);
        _value = value;
        Owner?.Adopt(value);
        _changed?.Invoke(value);
    }

    object? IProperty.Value
    {
        get => Value;
        set => Value = (T)value!;
    }

    object? IProperty.DefaultValue => DefaultValue;

    object? INodePropertyAdapter.GetValue() => Value;

    IProperty INodePropertyAdapter.GetEngineProperty() => this;

    IExpression? IExpressionProperty.Expression
    {
        get => Expression;
        set => Expression = (IExpression<T>?)value;
    }
}

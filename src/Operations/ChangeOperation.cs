using System.Collections;
using Beutl.Collections;
using Beutl.Engine;

namespace Beutl.Editor.Operations;

/// <summary>One recorded model change that can be taken back and done again.</summary>
public abstract class ChangeOperation
{
    public abstract void Undo();

    public abstract void Redo();
}

/// <summary>A property change, with the value it replaced and the one it set.</summary>
public interface IUpdatePropertyValueOperation
{
    IProperty Property { get; }

    object? OldValue { get; }

    object? NewValue { get; }
}

/// <summary>Items added to or removed from a child collection.</summary>
public interface ICollectionChangeOperation
{
    IList Collection { get; }

    IEnumerable Items { get; }
}

public sealed class UpdatePropertyValueOperation<T>(Property<T> property, T oldValue, T newValue)
    : ChangeOperation, IUpdatePropertyValueOperation
{
    public IProperty Property => property;

    public object? OldValue => oldValue;

    public object? NewValue => newValue;

    public override void Undo() => property.Set(oldValue);

    public override void Redo() => property.Set(newValue);
}

public sealed class CollectionChangeOperation<T>(CoreList<T> collection, T[] items, int index, bool added)
    : ChangeOperation, ICollectionChangeOperation
{
    public IList Collection => collection;

    public IEnumerable Items => items;

    public override void Undo()
    {
        if (added) Remove();
        else Insert();
    }

    public override void Redo()
    {
        if (added) Insert();
        else Remove();
    }

    private void Insert()
    {
        for (int i = 0; i < items.Length; i++) collection.InsertCore(index + i, items[i]);
    }

    private void Remove()
    {
        for (int i = items.Length - 1; i >= 0; i--) collection.RemoveCore(index + i);
    }
}

/// <summary>A change given as its own undo and redo actions.</summary>
public sealed class DelegateOperation(Action undo, Action redo) : ChangeOperation
{
    public override void Undo() => undo();

    public override void Redo() => redo();
}

/// <summary>A change of a spline easing's control points; it holds no model values.</summary>
public sealed class UpdateSplineEasingOperation(Action undo, Action redo) : ChangeOperation
{
    public override void Undo() => undo();

    public override void Redo() => redo();
}

/// <summary>A change of a graph node member's value, with the value it replaced and the one it set.</summary>
public sealed class UpdateNodeMemberOperation(Action<object?> setValue, object? oldValue, object? newValue) : ChangeOperation
{
    public object? OldValue => oldValue;

    public object? NewValue => newValue;

    public override void Undo() => setValue(oldValue);

    public override void Redo() => setValue(newValue);
}

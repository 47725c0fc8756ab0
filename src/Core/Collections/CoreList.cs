using System.Collections.ObjectModel;
using System.Collections;
using Beutl.Editor;
using Beutl.Editor.Operations;

namespace Beutl.Collections;

/// <summary>A child collection of a model object, seen without its item type.</summary>
public interface ICoreList : IList
{
    Type ItemType { get; }

    internal CoreObject? Owner { get; set; }
}

/// <summary>
/// A list of a model object's children. Adding makes the item the owner's child and removing releases
/// it; each change is recorded as an undoable operation on the history manager recording at the time.
/// </summary>
public class CoreList<T> : ObservableCollection<T>, ICoreList, IListProperty<T>
{
    public Type ItemType => typeof(T);

    CoreObject? ICoreList.Owner { get; set; }

    private CoreObject? Owner => ((ICoreList)this).Owner;

    public void AddRange(IEnumerable<T> items)
    {
        foreach (T item in items) Add(item);
    }

    public void InsertRange(int index, IEnumerable<T> items)
    {
        foreach (T item in items) Insert(index++, item);
    }

    public void RemoveRange(int index, int count)
    {
        for (int i = index + count - 1; i >= index; i--) RemoveAt(i);
    }

    /// <summary>Makes the list hold <paramref name="items"/> instead of what it holds.</summary>
    public void Replace(IEnumerable<T> items)
    {
        T[] replacement = [.. items];
        Clear();
        AddRange(replacement);
    }

    protected override void InsertItem(int index, T item)
    {
        InsertCore(index, item);
        HistoryManager.RecordChange(new CollectionChangeOperation<T>(this, [item], index, added: true));
    }

    protected override void RemoveItem(int index)
    {
        T item = this[index];
        RemoveCore(index);
        HistoryManager.RecordChange(new CollectionChangeOperation<T>(this, [item], index, added: false));
    }

    protected override void SetItem(int index, T item)
    {
        RemoveItem(index);
        InsertItem(index, item);
    }

    protected override void ClearItems()
    {
        while (Count > 0) RemoveItem(Count - 1);
    }

    internal void InsertCore(int index, T item)
    {
        base.InsertItem(index, item);
        Owner?.Adopt(item);
    }

    internal void RemoveCore(int index)
    {
        Owner?.Release(this[index]);
        base.RemoveItem(index);
    }
}

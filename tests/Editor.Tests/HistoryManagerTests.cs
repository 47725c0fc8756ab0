/*
 * Checks that HistoryManager records a transaction as a single undo step tagged with the origin
 * active when it ran. Undo and redo must restore property values, list contents, names and parent
 * links. A throwing transaction must be rolled back, while suppressed changes stay applied but
 * unrecorded. The nested Item type gives the tests an int property and a child list to edit.
 */
using Beutl;
using Beutl.Collections;
using Beutl.Editor;
using Beutl.Engine;

namespace Editor.Tests;

public class HistoryManagerTests
{
    private sealed class Item : CoreObject
    {
        public IProperty<int> Count { get; } = new Property<int>(nameof(Count), 0);

        public CoreList<Item> Children { get; } = [];
    }

    [Fact]
    public void Transaction_IsUndoneAndRedoneAsOneStepWithTheAmbientOrigin()
    {
        var history = new HistoryManager();
        var root = new Item();
        var child = new Item();
        // The scope around the transaction supplies the origin stored on it, so Origin must be
        // this very instance.
        HistoryOrigin origin = HistoryOrigin.ForExternalMcp("client");

        using (HistoryOriginScope.Enter(origin))
        {
            history.ExecuteInTransaction(() =>
            {
                root.Count.Value = 3;
                root.Children.Add(child);
                child.Name.Value = "child";
            }, "edit");
        }

        HistoryTransaction transaction = Assert.Single(history.UndoTransactions);
        Assert.Same(origin, transaction.Origin);
        Assert.Same(root, child.HierarchicalParent);

        // One Undo reverts all three edits together, including detaching the child from its
        // parent.
        Assert.True(history.Undo());
        Assert.Equal((0, 0, ""), (root.Count.Value, root.Children.Count, child.Name.Value));
        Assert.Null(child.HierarchicalParent);
        Assert.Equal(new HistoryState(false, true, 0, 1), history.State);

        Assert.True(history.Redo());
        Assert.Equal((3, 1, "child"), (root.Count.Value, root.Children.Count, child.Name.Value));
        // After the only step is redone there is nothing left to redo, so Redo returns false.
        Assert.False(history.Redo());

        // Creating an object inside a transaction records no change of its id.
        Item created = null!;
        history.ExecuteInTransaction(() => root.Children.Add(created = new Item()));
        Guid id = created.Id.Value;
        Assert.True(history.Undo());
        Assert.Equal(id, created.Id.Value);
    }

    [Fact]
    public void Transaction_ThatThrowsIsRolledBackAndSuppressedChangesAreNotKept()
    {
        var history = new HistoryManager();
        var item = new Item();

        // The exception escapes ExecuteInTransaction, and the edit made before it is reverted.
        Assert.Throws<InvalidOperationException>(() => history.ExecuteInTransaction(() =>
        {
            item.Count.Value = 5;
            throw new InvalidOperationException();
        }));
        Assert.Equal(0, item.Count.Value);

        history.ExecuteInTransaction(() =>
        {
            // A change made under SuppressRecording keeps its value but is not recorded, so the
            // transaction leaves no undo entry.
            using (history.SuppressRecording()) item.Count.Value = 7;
        });
        Assert.Empty(history.UndoTransactions);
        Assert.Equal(7, item.Count.Value);
    }
}

using Beutl.Collections;
using Beutl.ProjectSystem;

namespace Beutl;

/// <summary>The root of the object tree: the projects that are open.</summary>
public sealed class BeutlApplication : CoreObject
{
    public CoreList<Project> Projects { get; } = [];
}

/// <summary>Resolves the ids that expressions name to the objects of a tree.</summary>
public static class ReferenceScope
{
    /// <summary>The object with <paramref name="id"/> under <paramref name="root"/>, or under the root of <paramref name="origin"/>'s tree when no root is given.</summary>
    public static ICoreObject? Find(IHierarchical origin, Guid id, IHierarchical? root = null)
    {
        var pending = new Queue<IHierarchical>([root ?? origin.FindHierarchicalRoot()]);
        var seen = new HashSet<IHierarchical>(ReferenceEqualityComparer.Instance);
        while (pending.TryDequeue(out IHierarchical? current))
        {
            if (!seen.Add(current)) continue;
            if (current is ICoreObject found && found.Id.Value == id) return found;
            foreach (IHierarchical child in current.HierarchicalChildren) pending.Enqueue(child);
        }

        return null;
    }
}

using System.Collections.Immutable;

namespace Beutl.Utilities;

public static class ElementGroups
{
    /// <summary>Takes <paramref name="ids"/> out of every group, dropping groups left empty.</summary>
    public static void RemoveIds(IList<ImmutableHashSet<Guid>> groups, IEnumerable<Guid> ids)
    {
        for (int i = groups.Count - 1; i >= 0; i--)
        {
            ImmutableHashSet<Guid> rest = groups[i].Except(ids);
            if (rest.IsEmpty) groups.RemoveAt(i);
            else if (rest.Count != groups[i].Count) groups[i] = rest;
        }
    }
}

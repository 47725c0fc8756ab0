namespace Beutl.Editor;

/// <summary>Finds the documents that saving an object has to write.</summary>
internal static class AutoSaveService
{
    /// <summary>Adds <paramref name="target"/> and every ancestor that is stored in its own file.</summary>
    public static void AddObjectWithAncestors(CoreObject target, ISet<CoreObject> documents)
    {
        for (IHierarchical? current = target; current is not null; current = current.HierarchicalParent)
        {
            if (current is CoreObject { Uri: not null } document) documents.Add(document);
        }
    }
}

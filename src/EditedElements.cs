/*
 * Tracks which elements of a scene recorded edits have touched. An edit is traced from the property
 * or list it changed up to the element that holds it; an edit that cannot be traced marks every
 * element of the scene.
 */
using Beutl.Collections;
using Beutl.Editor.Operations;
using Beutl.ProjectSystem;

namespace Beutl.Editor;

internal sealed class EditedElements(Scene scene)
{
    private readonly HashSet<Element> _elements = new(ReferenceEqualityComparer.Instance);

    public void Add(ChangeOperation operation)
    {
        object? target = operation switch
        {
            IUpdatePropertyValueOperation { Property: IOwnedProperty property } => property.Owner,
            ICollectionChangeOperation { Collection: ICoreList list } => list.Owner,
            _ => null,
        };
        if (target is IHierarchical owner && owner.FindHierarchicalParent<Element>(selfFirst: true) is { } element)
            _elements.Add(element);
        else if (target is not Scene)
            _elements.UnionWith(scene.Children);
    }

    public bool Contains(Element element) => _elements.Contains(element);

    public void Clear() => _elements.Clear();
}

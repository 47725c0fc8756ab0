/*
 * Lists the fonts, media sources and model sources used by a scene's children, caching one
 * reference array per element and rescanning only elements that edits have marked stale.
 * Invalidate feeds edits into the stale set, and GetReferences first calls Refresh, which rescans
 * stale or new children, clears the stale set and prunes entries for removed elements. It then
 * flattens the arrays in child order.
 */
using Beutl.Collections;
using Beutl.Editor.Operations;
using Beutl.Media;
using Beutl.Media.Source;
using Beutl.Graphics3D.Models;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Beutl.Editor;

/// <summary>
/// Element is the nearest element enclosing the value in the serialized graph, which may be null.
/// </summary>
internal readonly record struct MediaReference(
    object Value,
    Element? Element);

internal sealed class MediaReferenceIndex
{
    private readonly Scene _scene;
    private readonly Dictionary<Element, MediaReference[]> _elements;
    private readonly EditedElements _stale;

    public MediaReferenceIndex(Scene scene)
    {
        _scene = scene;
        // Elements are keyed by identity, not by any equality they define.
        _elements = new Dictionary<Element, MediaReference[]>(ReferenceEqualityComparer.Instance);
        _stale = new EditedElements(_scene);
    }

    /// <summary>
    /// Counts Scan calls, which shows how many elements were actually rescanned.
    /// </summary>
    internal int ScannedElements { get; private set; }

    public void Invalidate(ChangeOperation operation)
    {
        // Spline easing edits never mark an element stale.
        if (operation is UpdateSplineEasingOperation)
            return;

        _stale.Add(operation);
    }

    public IReadOnlyList<MediaReference> GetReferences()
    {
        return GetReferences(includeSharedReferences: false);
    }

    /// <summary>
    /// Without shared references, a value used by several elements is reported once, paired with
    /// the first element in child order that uses it.
    /// </summary>
    internal IReadOnlyList<MediaReference> GetReferences(bool includeSharedReferences)
    {
        Refresh();

        var result = new List<MediaReference>();
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);

        foreach (Element element in _scene.Children)
        {
            // The indexer cannot miss, because Refresh has just filled an entry for every current
            // child.
            foreach (MediaReference reference in _elements[element])
            {
                // Fonts are kept without a URI check, while other values count only when their URI
                // is a file URI.
                if (reference.Value is not FontFamily)
                {
                    Uri? uri = MissingMediaService.GetUri(reference.Value);
                    if (uri is not { IsFile: true })
                        continue;
                }

                if (includeSharedReferences || seen.Add(reference.Value))
                {
                    result.Add(reference);
                }
            }
        }

        return result;
    }

    private void Refresh()
    {
        foreach (Element element in _scene.Children)
        {
            if (_stale.Contains(element) || !_elements.ContainsKey(element))
            {
                _elements[element] = Scan(element);
            }
        }

        _stale.Clear();

        // Drop entries for elements that are no longer children of the scene
        // so the dictionary doesn't leak memory.
        if (_elements.Count > _scene.Children.Count)
        {
            var children = new HashSet<Element>(_scene.Children, ReferenceEqualityComparer.Instance);

            // ToArray snapshots the keys, because removing while enumerating a dictionary's keys
            // would throw.
            foreach (Element element in _elements.Keys.Where(element => !children.Contains(element)).ToArray())
            {
                _elements.Remove(element);
            }
        }
    }

    private MediaReference[] Scan(Element element)
    {
        ScannedElements++;

        var references = new List<MediaReference>();
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);

        CoreSerializer.Visit(element, visit =>
        {
            object? value = visit.Value;

            if (value is FontFamily
                || value is MediaSource
                || value is ModelSource)
            {
                // Duplicates are removed by identity within one element only, since sharing across
                // elements is handled in GetReferences.
                if (seen.Add(visit.Value))
                    references.Add(new MediaReference(visit.Value, FindElement(visit)));
            }

            return false;
        });

        return references.ToArray();
    }

    private static Element? FindElement(CoreSerializationVisit visit)
    {
        // The search starts at the parent and walks upward, and it returns null when no ancestor
        // is an Element.
        for (CoreSerializationVisit? parent = visit.Parent; parent != null; parent = parent.Parent)
        {
            if (parent.Value is Element element)
                return element;
        }

        return null;
    }
}

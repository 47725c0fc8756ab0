using Beutl.ProjectSystem;

namespace Beutl.Editor.Services;

/// <summary>Measures for placing copies of elements.</summary>
internal static class DuplicateHelper
{
    /// <summary>The union of the elements' time ranges and their lowest layer.</summary>
    public static (TimeRange Range, int MinZIndex) ComputePlacementRange(IReadOnlyList<Element> elements)
        => (TimeRange.FromRange(elements.Min(element => element.Start.Value), elements.Max(element => element.Range.End)),
            elements.Min(element => element.ZIndex.Value));
}

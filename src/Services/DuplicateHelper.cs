using Beutl.Media;
using Beutl.ProjectSystem;

namespace Beutl.Editor.Services;

/// <summary>The span of a group of elements: the union of their time ranges and their lowest and highest layer.</summary>
internal readonly record struct PlacementRange(TimeRange Range, int MinZIndex, int MaxZIndex)
{
    public void Deconstruct(out TimeRange range, out int minZIndex) => (range, minZIndex) = (Range, MinZIndex);
}

/// <summary>Measures for placing copies of elements.</summary>
internal static class DuplicateHelper
{
    public static PlacementRange ComputePlacementRange(IReadOnlyList<Element> elements)
        => new(TimeRange.FromRange(elements.Min(element => element.Start.Value), elements.Max(element => element.Range.End)),
            elements.Min(element => element.ZIndex.Value),
            elements.Max(element => element.ZIndex.Value));
}

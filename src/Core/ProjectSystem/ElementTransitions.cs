using Beutl.Media;

namespace Beutl.ProjectSystem;

/// <summary>
/// Where an element's exit transition plays: <see cref="Region"/> centred on the cut to the next element
/// on the layer (<see cref="Incoming"/>), or ending with the element when none follows.
/// </summary>
public readonly record struct TransitionBoundary(Element Outgoing, Element? Incoming, TimeRange Region)
{
    /// <summary>The outgoing element plays up to its end and holds its last instant after it.</summary>
    public MediaTime GetOutgoingTime(MediaTime time) => time < Outgoing.Range.End ? time : Outgoing.Range.End;

    /// <summary>The incoming element holds its first instant before it starts.</summary>
    public MediaTime GetIncomingTime(MediaTime time) => Incoming is null || time > Incoming.Start.Value ? time : Incoming.Start.Value;
}

/// <summary>Finds the transitions between elements.</summary>
public static class ElementTransitions
{
    /// <summary>The elements that take part in a transition, on either side.</summary>
    public static HashSet<Element> GetParticipants(Scene scene)
        => [.. scene.Children.SelectMany(element => GetBoundaryAtEnd(element) is { } boundary
            ? new[] { boundary.Outgoing, boundary.Incoming }.OfType<Element>()
            : [])];

    public static TransitionBoundary? GetBoundaryAtEnd(Element element)
    {
        if (element.ExitTransition.Value is not { } transition || !transition.IsEnabled.Value) return null;
        MediaTime duration = transition.Duration.Value;
        Element? next = FindNext(element);
        MediaTime half = new(duration.Flicks / 2);
        return new TransitionBoundary(element, next, next is null
            ? TimeRange.FromRange(element.Range.End - duration, element.Range.End)
            : TimeRange.FromRange(element.Range.End - half, element.Range.End + half));
    }

    public static TransitionBoundary? GetBoundaryAtStart(Element element)
        => FindPrevious(element) is { } previous && GetBoundaryAtEnd(previous) is { } boundary && boundary.Incoming == element ? boundary : null;

    /// <summary>The element on the same layer that ends where this one starts.</summary>
    public static Element? FindPrevious(Element element)
        => element.FindHierarchicalParent<Scene>()?.Children.FirstOrDefault(other =>
            other != element && other.ZIndex.Value == element.ZIndex.Value && other.Range.End == element.Start.Value);

    /// <summary>The element on the same layer that starts where this one ends.</summary>
    public static Element? FindNext(Element element)
        => element.FindHierarchicalParent<Scene>()?.Children.FirstOrDefault(other =>
            other != element && other.ZIndex.Value == element.ZIndex.Value && other.Start.Value == element.Range.End);

    /// <summary>Whether the transition changes from one element to another, rather than fading one out.</summary>
    public static bool IsSceneChange(ref TransitionBoundary boundary) => boundary.Incoming is not null;
}

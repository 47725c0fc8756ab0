/*
 * Describes an element to be added before it exists: where it goes and what makes its content.
 * The materializer turns a description into a timeline element; the resolver makes fresh copies of
 * elements and element sets saved as object templates.
 */
using System.Collections.Immutable;
using Beutl.Extensibility;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Beutl.Editor.Services;

public sealed record ElementDescription(
    MediaTime Start,
    MediaTime? Length,
    int Layer,
    ElementSource Source,
    string Name = "",
    Graphics.Point? Position = null)
{
    /// <summary>Whether the element is placed right after the one described before it.</summary>
    public bool FollowsPrevious { get; init; }

    /// <summary>Whether the element goes on a layer above the scene's content.</summary>
    public bool StacksAboveScene { get; init; }

    /// <summary>The description's name, or the display name of the content type when it has none.</summary>
    public string ResolveName(Type contentType) => string.IsNullOrEmpty(Name) ? TypeDisplayHelpers.GetLocalizedName(contentType) : Name;
}

/// <summary>What makes the content of a described element.</summary>
public abstract record ElementSource
{
    private ElementSource()
    {
    }

    /// <summary>One object, put into a new element.</summary>
    public sealed record EngineObject(Func<Beutl.Engine.EngineObject> Factory) : ElementSource;

    /// <summary>A whole element.</summary>
    public sealed record ElementTemplate(Func<Element> Factory) : ElementSource;

    /// <summary>Several elements that keep their arrangement.</summary>
    public sealed record ElementSetTemplate(Func<ElementSet> Factory) : ElementSource;
}

internal static class ElementDescriptionMaterializer
{
    public static Element CreateElementFor(ElementDescription description, Beutl.Engine.EngineObject content, string name)
    {
        var element = new Element();
        element.Name.Value = name;
        if (description.Position is { } position && content is Graphics.Drawable drawable)
            drawable.Position.Value = position;
        element.AddObject(content);
        ApplyTemplatePlacement(element, description);
        return element;
    }

    /// <summary>Puts the element at the description's start and layer, with its length when it has one.</summary>
    public static void ApplyTemplatePlacement(Element element, ElementDescription description)
    {
        element.Start.Value = description.Start;
        element.ZIndex.Value = description.Layer;
        if (description.Length is { } length)
            element.Length.Value = length;
    }
}

internal static class ElementTemplateResolver
{
    public static Element CreateElement(ObjectTemplateItem template) => Renew((Element)template.CreateInstance()!, []);

    /// <summary>A copy of the saved set whose elements and objects have new ids, its groups following them.</summary>
    public static ElementSet CreateElementSet(ObjectTemplateItem template)
    {
        var set = (ElementSet)template.CreateInstance()!;
        var ids = new Dictionary<Guid, Guid>();
        foreach (Element element in set.Elements) Renew(element, ids);
        ImmutableHashSet<Guid>[] groups = [.. set.Groups.Select(group => group.Select(id => ids.GetValueOrDefault(id, id)).ToImmutableHashSet())];
        set.Groups.Clear();
        set.Groups.AddRange(groups);
        return set;
    }

    // Each instance of a template is a new object, so it and everything in it get new ids.
    internal static Element Renew(Element element, Dictionary<Guid, Guid> ids)
    {
        CoreSerializer.Visit(element, visit =>
        {
            if (visit.Value is CoreObject obj) obj.Id.Value = ids[obj.Id.Value] = Guid.NewGuid();
            return false;
        });
        return element;
    }
}

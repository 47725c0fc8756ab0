/*
 * Builds timeline element descriptions from caption cues and adds them to a scene.
 * CreateDescriptions asks a caption template for each cue's elements and keeps, per layer, the
 * latest end time used so far. A cue that would start before that end on any layer it covers is
 * rebuilt one or more layers higher. AddToFileScene then turns each description into elements,
 * places them above the existing scene content and adds them with its overlap rule.
 * CaptionElementContext carries the shared layer, name, position and minimum length, and the
 * placement policies adjust each element's position.
 */
using Beutl.Engine;
using Beutl.Extensibility;
using Beutl.Language;
using Beutl.ProjectSystem;
using Beutl.Services;

namespace Beutl.Editor.Services.Captions;

internal static class CaptionSceneImporter
{
    public static List<ElementDescription> CreateDescriptions(
        Scene scene,
        int firstLayer,
        CaptionDocument document,
        CaptionTemplate template,
        CancellationToken cancellationToken = default,
        string? elementName = null,
        MediaTime? minimumLength = null)
    {
        // The default position is 35% of the frame height down from the origin; for a
        // 1080-pixel-high frame that is y = 378.
        var defaultPosition = new Graphics.Point(0, scene.FrameSize.Value.Height * 0.35f);
        var context = new CaptionElementContext(
            firstLayer,
            elementName ?? Strings.AiSubtitle,
            defaultPosition,
            minimumLength);
        var descriptions = new List<ElementDescription>(document.Count);
        // Maps each layer to the latest end time of any element placed on it so far; a layer with
        // no entry is free at every time.
        var layerEnds = new Dictionary<int, MediaTime>();

        // Sorting by start lets one end time per layer stand for all earlier cues on that layer.
        foreach (var cue in document.Cues.OrderBy(static cue => cue.Start))
        {
            cancellationToken.ThrowIfCancellationRequested();

            var cueDescriptions = template.CreateElements(cue, context);
            var extents = cueDescriptions.SelectMany(GetExtents).ToArray();
            var shift = 0;
            // Raises every layer of the cue together until none of its extents starts before its
            // layer's recorded end. A start equal to the end is not an overlap. For example, cue A
            // at 0–2 s on layer 1 and cue B at 1–3 s: layer 1 ends at 2 s and B starts at 1 s, so
            // shift becomes 1; layer 2 has no entry, so B goes on layer 2.
            while (extents.Any(extent =>
                layerEnds.TryGetValue(extent.Layer + shift, out var cutoff) && extent.Start < cutoff))
            {
                shift++;
            }

            if (shift > 0)
            {
                // The template is called again with the raised base layer, so it must give the
                // same layout apart from the layer. The extents are then recomputed from the
                // elements actually kept.
                cueDescriptions = template.CreateElements(
                    cue,
                    new CaptionElementContext(
                        firstLayer + shift,
                        context.ElementName,
                        context.DefaultPosition,
                        context.MinimumLength));
                extents = cueDescriptions.SelectMany(GetExtents).ToArray();
            }

            foreach (var (layer, _, end) in extents)
            {
                // Only extends a layer's end and never shortens it, so a short cue cannot reopen
                // time already taken by a longer one.
                if (!layerEnds.TryGetValue(layer, out var currentEnd) || currentEnd < end)
                {
                    layerEnds[layer] = end;
                }
            }

            descriptions.AddRange(cueDescriptions.Select(element => element with
            {
                // Captions are graphical overlays. Keep file scenes and active scene-editor tabs behind them.
                StacksAboveScene = true
            }));
        }

        return descriptions;
    }

    internal static List<Element> AddToFileScene(
        Scene scene,
        IReadOnlyList<ElementDescription> descriptions,
        bool autoAdjustDuration,
        CancellationToken cancellationToken)
    {
        // Every description's layers are stacked relative to this first free layer, which is read
        // once before anything is added.
        var firstLayer = scene.GetFirstFreeLayer();
        var createdElements = new List<Element>();
        // Groups from element sets are collected here and added to the scene only after all
        // elements are in it.
        var groups = new List<System.Collections.Immutable.ImmutableHashSet<Guid>>();

        foreach (var description in descriptions)
        {
            // Elements added for earlier descriptions stay in the scene when cancellation stops
            // the loop, and the collected groups are not added.
            cancellationToken.ThrowIfCancellationRequested();

            Element[] elements;
            var preserveGroup = description.Source is ElementSource.ElementSetTemplate;
            switch (description.Source)
            {
                case ElementSource.EngineObject engineObject:
                    var entity = engineObject.Factory();
                    elements = [ElementDescriptionMaterializer.CreateElementFor(description, entity, description.ResolveName(entity.GetType()))];
                    break;
                case ElementSource.ElementTemplate elementTemplate:
                    var element = elementTemplate.Factory();
                    ElementDescriptionMaterializer.ApplyTemplatePlacement(element, description);
                    elements = [element];
                    break;
                case ElementSource.ElementSetTemplate templateSet:
                    var set = templateSet.Factory();
                    elements = set.Elements.ToArray();
                    // PlaceAt works out how far the set must move so that it starts at the
                    // description's start and layer, and MoveTogether moves every element of the
                    // set by that offset, keeping their relative layout.
                    var placement = ElementPlacementHelper.PlaceAt(elements, description.Start, description.Layer);
                    ElementPlacementHelper.MoveTogether(elements, placement.StartDelta, placement.LayerDelta);
                    groups.AddRange(set.Groups);
                    break;
                default:
                    throw new NotSupportedException("Unsupported subtitle element source.");
            }

            ElementPlacementHelper.StackAboveScene(scene, firstLayer, elements, preserveGroup);

            if (preserveGroup)
            {
                ElementPlacementHelper.PlaceTogether(scene, elements);
            }

            foreach (var element in elements)
            {
                var sceneUri = scene.Uri;
                if (sceneUri is not null)
                {
                    element.Uri = ElementFileNaming.GetUri(sceneUri, element.Id.Value);
                }

                // Element sets resize the element being added so the set stays intact; single
                // elements push later elements aside instead.
                scene.AddChild(
                    element,
                    preserveGroup
                        ? ElementOverlapHandling.ResizeSpecifiedElement
                        : ElementOverlapHandling.MoveFollowingElements,
                    autoAdjustDuration);
                createdElements.Add(element);
            }
        }

        scene.Groups.AddRange(groups);
        return createdElements;
    }

    /// <summary>
    /// Lists the layers and time span that a description occupies. A missing length counts as zero,
    /// so such an element takes up only its start instant.
    /// </summary>
    internal static IEnumerable<(int Layer, MediaTime Start, MediaTime End)> GetExtents(ElementDescription description)
    {
        if (description.Source is not ElementSource.ElementSetTemplate templateSet)
        {
            return [(description.Layer, description.Start, description.Start + (description.Length ?? MediaTime.Zero))];
        }

        // A set is created just to be measured. A set spanning layers 3 to 5 gives three extents:
        // at description.Layer, +1 and +2, all with the set's full duration.
        var (range, minLayer, maxLayer) = DuplicateHelper.ComputePlacementRange(templateSet.Factory().Elements);
        return Enumerable.Range(description.Layer, maxLayer - minLayer + 1)
            .Select(layer => (layer, description.Start, description.Start + range.Duration));
    }
}

/// <summary>
/// Holds the settings shared by every element built for one import. A template places its elements
/// relative to Layer.
/// </summary>
public sealed record CaptionElementContext
{
    private readonly int _layer;
    private readonly string _elementName;
    private readonly Graphics.Point _defaultPosition;
    private readonly MediaTime _minimumLength;

    public CaptionElementContext(
        int layer,
        string elementName,
        Graphics.Point defaultPosition = default,
        MediaTime? minimumLength = null)
    {
        ArgumentNullException.ThrowIfNull(elementName);

        // The minimum length defaults to half a second, and a zero or negative value is rejected.
        var resolvedMinimumLength = minimumLength ?? MediaTime.FromSeconds(0.5);
        if (resolvedMinimumLength <= MediaTime.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumLength));
        }

        _layer = layer;
        _elementName = elementName;
        _defaultPosition = defaultPosition;
        _minimumLength = resolvedMinimumLength;
    }

    public int Layer => _layer;

    public string ElementName => _elementName;

    public Graphics.Point DefaultPosition => _defaultPosition;

    public MediaTime MinimumLength => _minimumLength;

    public ElementDescription CreateDescription(
        CaptionCue cue,
        Func<EngineObject> engineObjectFactory,
        int layerOffset = 0,
        string? name = null,
        Graphics.Point? position = null)
    {
        ArgumentNullException.ThrowIfNull(cue);
        ArgumentNullException.ThrowIfNull(engineObjectFactory);

        return new ElementDescription(
            Start: MediaTime.FromTimeSpan(cue.Start),
            Length: GetCueLength(cue),
            Layer: checked(Layer + layerOffset),
            Source: new ElementSource.EngineObject(engineObjectFactory),
            Name: name ?? ElementName,
            Position: position);
    }

    internal MediaTime GetCueLength(CaptionCue cue)
    {
        // A cue that ends at or before its start counts as zero length. A cue from 1.0 s to 1.2 s
        // lasts 0.2 s and is lengthened to the 0.5 s default minimum.
        var cueLength = cue.End > cue.Start
            ? MediaTime.FromTimeSpan(cue.End - cue.Start)
            : MediaTime.Zero;
        return cueLength < MinimumLength ? MinimumLength : cueLength;
    }
}

/// <summary>
/// An editable subset of a description (timing, layer, name, position) that placement policies
/// receive and return.
/// </summary>
public sealed record CaptionElementPlacement
{
    public CaptionElementPlacement(MediaTime start, MediaTime? length, int layer, string name, Graphics.Point? position)
    {
        Start = start;
        Length = length;
        Layer = layer;
        ArgumentNullException.ThrowIfNull(name);
        Name = name;
        Position = position;
    }

    public MediaTime Start { get; init; }

    public MediaTime? Length { get; init; }

    public int Layer { get; init; }

    public string Name { get; init; }

    public Graphics.Point? Position { get; init; }

    internal static CaptionElementPlacement FromDescription(ElementDescription description)
        => new(description.Start, description.Length, description.Layer, description.Name, description.Position);

    /// <summary>
    /// The source and the FollowsPrevious and StacksAboveScene flags are copied from the given
    /// description, because a placement cannot change them.
    /// </summary>
    internal ElementDescription ApplyTo(ElementDescription description)
        => new(Start, Length, Layer, description.Source, Name, Position)
        {
            FollowsPrevious = description.FollowsPrevious,
            StacksAboveScene = description.StacksAboveScene
        };
}

public sealed class DefaultCaptionPlacementPolicy : ICaptionPlacementPolicy
{
    public static DefaultCaptionPlacementPolicy Instance { get; } = new();

    public CaptionElementPlacement Place(
        CaptionCue cue,
        CaptionElementContext context,
        CaptionElementPlacement placement,
        int elementIndex)
    {
        ArgumentNullException.ThrowIfNull(cue);
        ArgumentNullException.ThrowIfNull(context);

        // Leaves an explicit position unchanged and only fills a missing one from the context.
        return placement.Position is null
            ? placement with { Position = context.DefaultPosition }
            : placement;
    }
}

/// <summary>
/// Returns the placement exactly as given, so elements keep whatever position the template set,
/// including none.
/// </summary>
public sealed class PreserveCaptionPlacementPolicy : ICaptionPlacementPolicy
{
    public static PreserveCaptionPlacementPolicy Instance { get; } = new();

    public CaptionElementPlacement Place(
        CaptionCue cue,
        CaptionElementContext context,
        CaptionElementPlacement placement,
        int elementIndex)
    {
        ArgumentNullException.ThrowIfNull(cue);
        ArgumentNullException.ThrowIfNull(context);
        return placement;
    }
}

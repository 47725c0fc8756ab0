/*
 * Caption templates: a descriptor, the factory that makes a cue's element descriptions and the
 * placement policy applied to each of them. The catalog joins the built-in default text template,
 * the user's templates and the subtitle codecs.
 */
using Beutl.Engine;
using Beutl.Extensibility;
using Beutl.Graphics.Shapes;
using Beutl.Media;
using Beutl.Services;

namespace Beutl.Editor.Services.Captions;

public sealed record CaptionTemplateDescriptor(CaptionTemplateId Id, CaptionTemplateProviderId Provider, string Name, int Order);

public interface ICaptionElementFactory
{
    IReadOnlyList<ElementDescription> CreateElements(CaptionCue cue, CaptionElementContext context);
}

public interface ICaptionPlacementPolicy
{
    CaptionElementPlacement Place(CaptionCue cue, CaptionElementContext context, CaptionElementPlacement placement, int elementIndex);
}

public sealed class CaptionTemplate(CaptionTemplateDescriptor descriptor, ICaptionElementFactory elementFactory, ICaptionPlacementPolicy placementPolicy)
{
    public CaptionTemplateDescriptor Descriptor { get; } = descriptor;

    /// <summary>The cue's element descriptions, each placed by the template's policy.</summary>
    public IReadOnlyList<ElementDescription> CreateElements(CaptionCue cue, CaptionElementContext context)
        => [.. elementFactory.CreateElements(cue, context).Select((description, index) =>
            placementPolicy.Place(cue, context, CaptionElementPlacement.FromDescription(description), index).ApplyTo(description))];
}

/// <summary>Makes one text block per cue in the given font.</summary>
public sealed class DefaultTextCaptionElementFactory(FontFamily fontFamily) : ICaptionElementFactory
{
    public IReadOnlyList<ElementDescription> CreateElements(CaptionCue cue, CaptionElementContext context)
        => [context.CreateDescription(cue, () =>
        {
            var textBlock = new TextBlock();
            textBlock.FontFamily.Value = fontFamily;
            TextBlockCaptionTemplateAdapter.ApplyCue(textBlock, cue);
            return textBlock;
        })];
}

/// <summary>Makes one fresh instance of a saved object template per cue and writes the cue into it.</summary>
internal sealed class ObjectTemplateCaptionElementFactory<T>(ObjectTemplateItem template, Action<T, CaptionCue> applyCue) : ICaptionElementFactory
    where T : EngineObject
{
    public IReadOnlyList<ElementDescription> CreateElements(CaptionCue cue, CaptionElementContext context)
        => [context.CreateDescription(cue, () =>
        {
            var instance = (T)template.CreateInstance()!;
            applyCue(instance, cue);
            return instance;
        }, name: template.Name.Value)];
}

/// <summary>The templates on offer, in their order.</summary>
public sealed class CaptionTemplateRegistry(IEnumerable<CaptionTemplate> templates)
{
    private readonly CaptionTemplate[] _templates = [.. templates.OrderBy(template => template.Descriptor.Order)];

    public IReadOnlyList<CaptionTemplateDescriptor> Templates => [.. _templates.Select(template => template.Descriptor)];

    public CaptionTemplate GetTemplate(CaptionTemplateId id) => _templates.First(template => template.Descriptor.Id == id);
}

public sealed class CaptionCatalog
{
    private CaptionCatalog(CaptionTemplateRegistry templates)
    {
        Templates = templates;
        Serializer = new CaptionDocumentSerializer(Codecs);
    }

    public ICaptionCodecProvider Codecs { get; } = new CaptionCodecProvider();

    public CaptionDocumentSerializer Serializer { get; }

    public CaptionTemplateRegistry Templates { get; }

    public static CaptionCatalog ComposeWithDefaultElementFactory(
        string defaultTemplateName, IEnumerable<CaptionTemplate> userTemplates, DefaultTextCaptionElementFactory elementFactory)
        => new(new CaptionTemplateRegistry([CaptionTemplateDefaults.CreateDefaultText(defaultTemplateName, elementFactory), .. userTemplates]));

    /// <summary>The user's object templates that can carry caption text, as caption templates.</summary>
    public static IEnumerable<CaptionTemplate> FindObjectTemplates(ObjectTemplateService templates)
        => templates.Items
            .Select(item => TextBlockCaptionTemplateAdapter.TryCreate(item) ?? ElementCaptionTemplateAdapter.TryCreate(item))
            .OfType<CaptionTemplate>();
}

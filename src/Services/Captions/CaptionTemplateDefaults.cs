/*
 * Builds caption templates for the editor: `CreateDefaultText` makes the built-in default-text
 * template, and `CreateFromObjectTemplate` wraps a saved object template as a user template. Each
 * result pairs a descriptor with the element factory it is given and a placement policy, which is
 * the default policy for the built-in template and the preserve policy for user templates.
 */
using Beutl.Extensibility;

namespace Beutl.Editor.Services.Captions;

public static class CaptionTemplateDefaults
{
    public static CaptionTemplate CreateDefaultText(
        string name,
        ICaptionElementFactory elementFactory)
    {
        ArgumentNullException.ThrowIfNull(elementFactory);

        return new CaptionTemplate(
            new CaptionTemplateDescriptor(
                CaptionTemplateIds.DefaultText,
                CaptionTemplateProviders.BuiltIn,
                name,
                int.MinValue),
            elementFactory,
            DefaultCaptionPlacementPolicy.Instance);
    }

    internal static CaptionTemplate CreateFromObjectTemplate(
        ObjectTemplateItem objectTemplate,
        ICaptionElementFactory elementFactory)
    {
        return new CaptionTemplate(
            new CaptionTemplateDescriptor(
                new CaptionTemplateId($"beutl.user.object-template.{objectTemplate.Id:N}"),
                CaptionTemplateProviders.User,
                objectTemplate.Name.Value,
                0),
            elementFactory,
            PreserveCaptionPlacementPolicy.Instance);
    }
}

/*
 * Builds a caption template only from object templates whose type is a `TextBlock`, replacing the
 * block's text with each cue's text.
 */
using Beutl.Extensibility;
using Beutl.Graphics.Shapes;

namespace Beutl.Editor.Services.Captions;

public static class TextBlockCaptionTemplateAdapter
{
    public static CaptionTemplate? TryCreate(ObjectTemplateItem objectTemplate)
    {
        ArgumentNullException.ThrowIfNull(objectTemplate);
        if (!typeof(TextBlock).IsAssignableFrom(objectTemplate.ActualType))
            return null;

        var factory = new ObjectTemplateCaptionElementFactory<TextBlock>(objectTemplate, ApplyCue);
        return CaptionTemplateDefaults.CreateFromObjectTemplate(objectTemplate, factory);
    }

    internal static void ApplyCue(TextBlock textBlock, CaptionCue cue)
    {
        // The expression is cleared before the plain cue text is assigned.
        textBlock.Text.Expression = null;
        textBlock.Text.Value = CaptionTextUtilities.ToTextObjectText(cue.Text);
    }
}

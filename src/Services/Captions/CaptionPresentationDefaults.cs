/*
 * Supplies the default caption font and the element factory used to build default text caption
 * templates.
 */
using Beutl.Editor;
using Beutl.Language;
using Beutl.Media;

namespace Beutl.Editor.Services.Captions;

internal static class CaptionPresentationDefaults
{
    internal static FontFamily FontFamily { get; } = new("Noto Sans JP");

    internal static DefaultTextCaptionElementFactory ElementFactory { get; } = new(FontFamily);

    /// <summary>
    /// The same font name as FontFamily, kept as a compile-time constant.
    /// </summary>
    internal const string FontFamilyName = "Noto Sans JP";

    internal static CaptionTemplate CreateDefaultText(string name)
        => CaptionTemplateDefaults.CreateDefaultText(name, ElementFactory);
}

/*
 * Builds a comma-separated notice of clip labels, listing at most five and ending with an ellipsis
 * when more exist; empty input yields null. For example, seven elements give five labels followed
 * by ", …".
 */
using Beutl.ProjectSystem;

namespace Beutl.Editor.Services;

internal static class ElementNoticeFormatting
{
    private const int MaxListedElements = 5;

    public static string? FormatNames(IEnumerable<Element> elements)
    {
        var names = elements.Select(GetLabel).ToArray();
        if (names.Length == 0)
        {
            return null;
        }

        var result = string.Join(", ", names.Take(MaxListedElements));
        if (names.Length > MaxListedElements)
        {
            result += ", …";
        }

        return result;
    }

    /// <summary>
    /// Uses the name unless it is blank, then the file name of the Uri without extension, then an
    /// empty string.
    /// </summary>
    private static string GetLabel(Element element)
    {
        if (!string.IsNullOrWhiteSpace(element.Name.Value))
        {
            return element.Name.Value;
        }

        var uri = element.Uri;
        return uri == null ? string.Empty : Path.GetFileNameWithoutExtension(uri.LocalPath);
    }
}

using System.Text.RegularExpressions;
using Beutl.Graphics.Shapes;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Beutl.Editor.Services.Captions;

/// <summary>One caption: its text, shown from <see cref="Start"/> until <see cref="End"/>.</summary>
public sealed record CaptionCue(TimeSpan Start, TimeSpan End, string Text);

/// <summary>The cues of a caption file, in their order.</summary>
public sealed class CaptionDocument(IEnumerable<CaptionCue> cues)
{
    public IReadOnlyList<CaptionCue> Cues { get; } = [.. cues];

    public int Count => Cues.Count;
}

internal static partial class CaptionTextUtilities
{
    /// <summary>Every text block in the element's object tree, in order.</summary>
    public static IEnumerable<TextBlock> FindTextBlocks(Element element)
    {
        var blocks = new List<TextBlock>();
        CoreSerializer.Visit(element, visit =>
        {
            if (visit.Value is TextBlock block) blocks.Add(block);
            return false;
        });
        return blocks;
    }

    /// <summary>A text block's text as caption text, with "\n" line breaks.</summary>
    public static string ToSubtitleText(string text) => text.ReplaceLineEndings("\n");

    /// <summary>Caption text as a text block's text.</summary>
    public static string ToTextObjectText(string text) => text.ReplaceLineEndings();

    /// <summary>
    /// Text that reads like an SRT formatting tag (&lt;b&gt;, &lt;/i&gt;, &lt;font ...&gt;) gets a
    /// zero-width space after its "&lt;", so players show it as written instead of formatting.
    /// </summary>
    public static string ProtectSrtLiteralTags(string text) => SrtTag().Replace(text, "<\u200B$1>");

    [GeneratedRegex(@"<(/?(?:b|i|u|font)\b[^<>]*)>", RegexOptions.IgnoreCase)]
    private static partial Regex SrtTag();
}

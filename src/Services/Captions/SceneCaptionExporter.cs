/*
 * Collects the text from timeline elements into a caption document sorted by start and then end
 * time. It also reports how many elements yielded no text.
 */
using Beutl.Media;
using Beutl.ProjectSystem;

namespace Beutl.Editor.Services.Captions;

internal static class SceneCaptionExporter
{
    public static (CaptionDocument Document, int EmptyCueCount) BuildDocument(
        IEnumerable<Element> elements,
        CaptionFormatId format)
    {
        var cues = new List<CaptionCue>();
        int emptyCueCount = 0;

        foreach (var element in elements)
        {
            // Text is evaluated at the element's start time, so any animated text is read as it
            // stands at that moment.
            var range = element.Range;
            var text = ExtractText(element, range.Start);
            // Elements with no non-blank text become no cue and are only counted.
            if (text.Length == 0)
            {
                emptyCueCount++;
                continue;
            }

            // Only the SRT format gets its literal tags protected. Other formats keep the text as
            // it is.
            if (format == CaptionFormats.Srt)
            {
                text = CaptionTextUtilities.ProtectSrtLiteralTags(text);
            }

            cues.Add(new CaptionCue(
                range.Start.ToTimeSpan(),
                range.End.ToTimeSpan(),
                text));
        }

        return (new CaptionDocument(
            cues.OrderBy(static cue => cue.Start).ThenBy(static cue => cue.End)),
            emptyCueCount);
    }

    internal static string ExtractText(Element element, MediaTime start)
    {
        var context = new EvaluationContext(start);
        // The text blocks' texts are joined with newlines, leaving out blank results and exact
        // duplicates. For example, blocks reading "Hi", "Hi" and " " give "Hi".
        return string.Join(
            '\n',
            CaptionTextUtilities.FindTextBlocks(element)
                .Select(block => CaptionTextUtilities.ToSubtitleText(
                    block.Text.Evaluate(context) ?? string.Empty))
                .Where(static value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal));
    }
}

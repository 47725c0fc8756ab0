/*
 * Reads subtitle files: SubRip (.srt), WebVTT (.vtt) and Advanced SubStation Alpha (.ass, .ssa).
 * Formatting the editor cannot keep (tags, override blocks) is removed from the text and reported
 * as unsupported markup; a cue whose timing cannot be read is left out and reported as invalid.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Beutl.Editor.Services.Captions;

/// <summary>
/// The values put in a diagnostic's Kind, so callers can tell removed formatting from dropped cues.
/// </summary>
public static class CaptionDiagnosticKinds
{
    public const string UnsupportedMarkup = "unsupported-markup";
    public const string InvalidCue = "invalid-cue";
}

public sealed record CaptionDiagnostic(string Kind, string Message);

public sealed record CaptionImportResult(CaptionDocument Document, IReadOnlyList<CaptionDiagnostic> Diagnostics);

public interface ICaptionCodec
{
    /// <summary>
    /// Codecs yield cues lazily and add to diagnostics as they go, so the list is complete only
    /// once the returned cues have been enumerated; text arrives with "\n" line endings.
    /// </summary>
    IEnumerable<CaptionCue> Parse(string text, List<CaptionDiagnostic> diagnostics);
}

public readonly record struct CaptionCodecInfo(CaptionFormatId Format, IReadOnlyList<string> Extensions, ICaptionCodec Codec);

public interface ICaptionCodecProvider
{
    bool TryGetByFileName(string file, out CaptionCodecInfo codec);

    bool TryGetByFormat(CaptionFormatId format, out CaptionCodecInfo codec);
}

internal sealed class CaptionCodecProvider : ICaptionCodecProvider
{
    /// <summary>
    /// Each format appears once and no extension is listed twice, so lookup order never decides
    /// between codecs.
    /// </summary>
    private readonly CaptionCodecInfo[] _codecs =
    [
        new(CaptionFormats.Srt, [".srt"], new CueBlockCodec(webVtt: false)),
        new(CaptionFormats.WebVtt, [".vtt"], new CueBlockCodec(webVtt: true)),
        new(CaptionFormats.Ass, [".ass", ".ssa"], new AssCodec()),
    ];

    public bool TryGetByFileName(string file, out CaptionCodecInfo codec)
    {
        string extension = Path.GetExtension(file);
        // Path.GetExtension keeps the dot, so "clip.SRT" gives ".SRT", which matches ".srt" here.
        codec = _codecs.FirstOrDefault(item => item.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
        // When nothing matches, FirstOrDefault returns the default struct, whose Codec is null.
        return codec.Codec is not null;
    }

    public bool TryGetByFormat(CaptionFormatId format, out CaptionCodecInfo codec)
    {
        codec = _codecs.FirstOrDefault(item => item.Format == format);
        return codec.Codec is not null;
    }
}

public sealed class CaptionDocumentSerializer(ICaptionCodecProvider codecs)
{
    /// <summary>Reads a file's bytes (UTF-8, or the encoding its byte order mark names) in the given format.</summary>
    public CaptionImportResult ImportFile(byte[] bytes, CaptionFormatId format)
    {
        if (!codecs.TryGetByFormat(format, out CaptionCodecInfo codec))
            throw new NotSupportedException($"No caption codec reads {format}.");

        using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var diagnostics = new List<CaptionDiagnostic>();
        // Line endings become "\n" before parsing, which the block codec's "\n\n" split depends
        // on. CaptionDocument copies the cues into a list, which runs the lazy parser to the end
        // before the diagnostics are returned.
        var document = new CaptionDocument(codec.Codec.Parse(reader.ReadToEnd().ReplaceLineEndings("\n"), diagnostics));
        return new CaptionImportResult(document, diagnostics);
    }
}

internal static partial class CaptionTime
{
    public static bool TryParse(string text, out TimeSpan time)
    {
        time = default;
        Match match = Timestamp().Match(text.Trim());
        if (!match.Success) return false;
        string fraction = match.Groups[4].Value;
        // Hours are optional and default to 0, and the fraction is scaled by its digit count, so
        // "01:02:03,5" is 1 h 2 min 3.5 s and "00:01.050" is 1.05 s.
        time = new TimeSpan(0, match.Groups[1].Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0,
                int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture))
            + TimeSpan.FromSeconds(int.Parse(fraction, CultureInfo.InvariantCulture) / Math.Pow(10, fraction.Length));
        return true;
    }

    public static string StripMarkup(Regex markup, string text, List<CaptionDiagnostic> diagnostics)
    {
        string stripped = markup.Replace(text, "");
        // Replace only removes text, so a shorter result means at least one match was taken out;
        // one diagnostic is added per text, however many tags went.
        if (stripped.Length != text.Length)
            diagnostics.Add(new(CaptionDiagnosticKinds.UnsupportedMarkup, $"Formatting was removed from \"{text}\"."));
        return stripped;
    }

    /// <summary>
    /// A comma or a dot may come before the fraction, which covers both SubRip's and WebVTT's
    /// timestamps.
    /// </summary>
    [GeneratedRegex(@"^(?:(\d+):)?(\d{1,2}):(\d{2})[,.](\d{1,3})$")]
    private static partial Regex Timestamp();

    [GeneratedRegex("<[^<>]+>")]
    public static partial Regex Tags();

    [GeneratedRegex(@"\{[^{}]*\}")]
    public static partial Regex OverrideBlocks();
}

/// <summary>SubRip and WebVTT: blocks separated by blank lines, each with a "start --> end" line and the text below it.</summary>
internal sealed class CueBlockCodec(bool webVtt) : ICaptionCodec
{
    public IEnumerable<CaptionCue> Parse(string text, List<CaptionDiagnostic> diagnostics)
    {
        // RemoveEmptyEntries skips the empty pieces left by runs of extra blank lines, and
        // TrimEntries drops whitespace around each block.
        foreach (string block in text.Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] lines = block.Split('\n');
            // Lines before the timing line, such as a SubRip counter or a WebVTT cue identifier,
            // are ignored.
            int timing = Array.FindIndex(lines, line => line.Contains("-->"));
            if (timing < 0)
            {
                // WebVTT's header, comments, styles and regions hold no cue.
                if (!(webVtt && lines[0].Split(' ')[0] is "WEBVTT" or "NOTE" or "STYLE" or "REGION"))
                    diagnostics.Add(new(CaptionDiagnosticKinds.InvalidCue, $"No timing in \"{lines[0]}\"."));
                continue;
            }

            string[] times = lines[timing].Split("-->");
            if (!CaptionTime.TryParse(times[0], out TimeSpan start)
                || !CaptionTime.TryParse(times[1].Trim().Split(' ')[0], out TimeSpan end))
            {
                diagnostics.Add(new(CaptionDiagnosticKinds.InvalidCue, $"Unreadable timing \"{lines[timing]}\"."));
                continue;
            }

            string cueText = CaptionTime.StripMarkup(CaptionTime.Tags(), string.Join('\n', lines.Skip(timing + 1)), diagnostics);
            // Entities are decoded after the tags are stripped, so an escaped "&lt;b&gt;" survives
            // as literal text; "&amp;" goes last so that "&amp;lt;" becomes "&lt;" rather than
            // "<".
            if (webVtt) cueText = cueText.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&nbsp;", "\u00A0").Replace("&amp;", "&");
            yield return new CaptionCue(start, end, cueText);
        }
    }
}

/// <summary>Advanced SubStation Alpha: the Dialogue lines of the [Events] section, read by its Format line.</summary>
internal sealed class AssCodec : ICaptionCodec
{
    public IEnumerable<CaptionCue> Parse(string text, List<CaptionDiagnostic> diagnostics)
    {
        // This default field order applies to Dialogue lines that come before any Format line.
        string[] format = ["Layer", "Start", "End", "Style", "Name", "MarginL", "MarginR", "MarginV", "Effect", "Text"];
        bool events = false;
        foreach (string line in text.Split('\n').Select(line => line.Trim()))
        {
            if (line.StartsWith('['))
            {
                // Every section header switches reading on or off, so Dialogue lines outside
                // [Events] are skipped.
                events = line.Equals("[Events]", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            if (!events) continue;
            if (line.StartsWith("Format:", StringComparison.OrdinalIgnoreCase))
            {
                format = [.. line["Format:".Length..].Split(',').Select(field => field.Trim())];
            }
            else if (line.StartsWith("Dialogue:", StringComparison.OrdinalIgnoreCase))
            {
                // Splitting into at most as many fields as the format names keeps commas inside
                // the last field, normally Text.
                string[] fields = line["Dialogue:".Length..].Split(',', format.Length);
                // A name missing from the format, or a field missing from a short line, reads as
                // "", on which the timing parse fails for Start or End. Names are matched
                // case-sensitively.
                string Field(string name) => Array.IndexOf(format, name) is int i and >= 0 && i < fields.Length ? fields[i] : "";
                if (!CaptionTime.TryParse(Field("Start"), out TimeSpan start) || !CaptionTime.TryParse(Field("End"), out TimeSpan end))
                {
                    diagnostics.Add(new(CaptionDiagnosticKinds.InvalidCue, $"Unreadable timing in \"{line}\"."));
                    continue;
                }

                string cueText = CaptionTime.StripMarkup(CaptionTime.OverrideBlocks(), Field("Text"), diagnostics);
                // Override blocks are removed first; then \N and \n become line breaks and \h a
                // non-breaking space.
                yield return new CaptionCue(start, end, cueText.Replace("\\N", "\n").Replace("\\n", "\n").Replace("\\h", "\u00A0"));
            }
        }
    }
}

/*
 * Turns subtitle files into timeline element descriptions. A lazily built catalog supplies the
 * codecs and serializer that detect and parse each file. AppendDescriptionsAsync reads each
 * recognised file, reports unreadable or empty ones through the notification service, appends the
 * file's elements to the shared list and moves the next file to the layer after the highest one
 * used. Files with dropped cues are returned to the caller.
 */
using System.Globalization;

using Beutl.Language;
using Beutl.Extensibility;
using Beutl.ProjectSystem;
using Beutl.Services;

namespace Beutl.Editor.Services.Captions;

internal static class CaptionFileImport
{
    /// <summary>
    /// Built once on first use, with no object templates, because only its codecs and serializer
    /// are read from it.
    /// </summary>
    private static readonly Lazy<CaptionCatalog> s_catalog = new(() =>
        CaptionCatalog.ComposeWithDefaultElementFactory(
            Strings.AiSubtitle_DefaultTemplate,
            [],
            CaptionPresentationDefaults.ElementFactory));

    private static readonly MediaTime s_shortestCue = MediaTime.FromSeconds(0.001);

    internal static ICaptionCodecProvider Codecs => s_catalog.Value.Codecs;

    internal static CaptionDocumentSerializer Serializer => s_catalog.Value.Serializer;

    public static bool IsCaptionFile(string file)
        => Codecs.TryGetByFileName(file, out _);

    public static IReadOnlyList<CaptionTemplate> GetTemplates(ObjectTemplateService templates)
    {
        // Builds a new catalog on every call so that object templates currently in the service are
        // included.
        CaptionCatalog catalog = CaptionCatalog.ComposeWithDefaultElementFactory(
            Strings.AiSubtitle_DefaultTemplate,
            CaptionCatalog.FindObjectTemplates(templates),
            CaptionPresentationDefaults.ElementFactory);
        return [.. catalog.Templates.Templates.Select(item => catalog.Templates.GetTemplate(item.Id))];
    }

    /// <summary>
    /// Appends the elements created from each caption file, stacked on consecutive layers of
    /// <paramref name="descriptions"/>.
    /// </summary>
    /// <returns>The files whose cues could not all be imported.</returns>
    public static async Task<IReadOnlyList<string>> AppendDescriptionsAsync(
        Scene scene,
        IReadOnlyList<string> files,
        List<ElementDescription> descriptions,
        CaptionTemplate template,
        INotificationService? notifications,
        CancellationToken cancellationToken)
    {
        // Layer offset for the next file, starting at layer zero for the first one.
        int layer = 0;
        var skipped = new List<string>();
        foreach (string file in files)
        {
            // Files with no matching codec are skipped silently, with no notice.
            if (!Codecs.TryGetByFileName(file, out CaptionCodecInfo codec))
            {
                continue;
            }

            CaptionImportResult? imported = await ReadAsync(file, codec.Format, cancellationToken);
            CaptionDocument? document = imported?.Document;
            // A failed read (null) and a document with no cues are treated alike: an error notice
            // is shown, and the layer offset stays unchanged.
            if (document is not { Count: > 0 })
            {
                notifications?.ShowError(
                    Strings.AddElement,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Strings.SubtitleFile_CouldNotRead,
                        Path.GetFileName(file)));
                continue;
            }

            List<ElementDescription> fileDescriptions = CreateDescriptions(scene, file, document, template, layer, cancellationToken);
            descriptions.AddRange(fileDescriptions);
            // If this file's elements span layers 0 to 2, the next file starts on layer 3, so
            // files never share a layer.
            layer = fileDescriptions.SelectMany(CaptionSceneImporter.GetExtents).Max(extent => extent.Layer) + 1;

            // imported cannot be null here, because document was taken from it and is not null.
            if (HasSkippedCues(imported!))
            {
                skipped.Add(file);
            }
        }

        return skipped;
    }

    internal static List<ElementDescription> CreateDescriptions(
        Scene scene,
        string file,
        CaptionDocument document,
        CaptionTemplate template,
        int layer,
        CancellationToken cancellationToken)
        => CaptionSceneImporter.CreateDescriptions(
            scene,
            layer,
            document,
            template,
            cancellationToken,
            Path.GetFileNameWithoutExtension(file),
            s_shortestCue);

    /// <summary>
    /// Diagnostics of the UnsupportedMarkup kind alone do not mark a file, but any other kind does.
    /// </summary>
    internal static bool HasSkippedCues(CaptionImportResult result)
        => result.Diagnostics.Any(item => item.Kind != CaptionDiagnosticKinds.UnsupportedMarkup);

    /// <summary>
    /// Returns null when the file cannot be opened or read, while other exceptions, including
    /// cancellation, propagate to the caller.
    /// </summary>
    internal static async Task<CaptionImportResult?> ReadAsync(string file, CaptionFormatId format, CancellationToken cancellationToken)
    {
        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return Serializer.ImportFile(bytes, format);
    }
}

/*
 * Validates replacement files a user picked for missing media and groups them into one repair that
 * can be undone. ValidateAsync checks a single selection and yields an Item. Create matches each
 * Item to scene references by media kind and original URI, and wraps the result in a
 * MissingMediaRepair. The repair copies the scene's media fingerprints when it is constructed.
 * Unless Commit is called before Dispose, Dispose replays the recorded rollback actions, restores
 * those fingerprints and removes font files that were not in the original font set.
 */
using Beutl.Engine;
using Beutl.Graphics3D.Models;
using Beutl.IO;
using Beutl.Language;
using Beutl.Logging;
using Beutl.Media;
using Beutl.Media.Source;
using Beutl.ProjectSystem;
using Beutl.Serialization;
using Microsoft.Extensions.Logging;

namespace Beutl.Editor;

public sealed record MissingMediaReference(IFileSource Source, Element Element);

public sealed record MissingMedia(
    MissingMediaKind Kind,
    Uri? ExpectedUri,
    FontFamily? FontFamily,
    IReadOnlyList<MissingMediaReference> References,
    MediaFileFingerprint? Fingerprint)
{
    /// <summary>
    /// When ExpectedUri is null, FontFamily must be set; font-family entries are named by their
    /// family rather than by a file.
    /// </summary>
    public string Name => ExpectedUri is { } uri ? Path.GetFileName(uri.LocalPath) : FontFamily!.Name;
}

internal sealed record MediaRepairSelection(
    MissingMedia Media,
    string NewPath,
    IReadOnlyList<string>? FontFiles = null);

internal sealed class MissingMediaRepair : IDisposable
{
    private static readonly ILogger s_logger = Log.CreateLogger<MissingMediaRepair>();
    private readonly Scene _scene;
    private readonly HistoryManager _history;
    private readonly FontManager _fonts;
    private readonly Action _reloadFonts;
    private readonly Item[] _items;
    private readonly Dictionary<string, MediaFileFingerprint> _fingerprints;
    private readonly List<Action> _rollback = [];
    private string? _fontsDirectory;
    private HashSet<string>? _originalFonts;
    private HistoryTransaction? _step;
    private bool _committed;

    public MissingMediaRepair(
        Scene scene,
        HistoryManager history,
        FontManager fonts,
        Action reloadFonts,
        Item[] items)
    {
        _scene = scene;
        _history = history;
        _fonts = fonts;
        _reloadFonts = reloadFonts;
        _items = items;
        // The copy is taken before any repair step runs, so Dispose can put back the exact
        // fingerprints the scene had at the start.
        _fingerprints = new(_scene.MediaFingerprints);
        // Applied keeps the same order as the items passed in.
        Applied = _items.Select(item => item.Selection).ToArray();
    }

    public MediaRepairSelection[] Applied { get; }

    public static async Task<Item> ValidateAsync(
        MissingMediaService detector,
        MediaRepairSelection selection,
        CancellationToken token)
    {
        (
            MissingMedia media,
            string path,
            IReadOnlyList<string>? fonts) = selection;

        IFileSource source = await detector.ValidateAsync(media, path, token);

        // For a font family, the candidates are any fonts the user picked plus family files found
        // in the picked file's directory. The detector chooses the family's files, each chosen
        // file is validated, and the chosen set replaces FontFiles.
        if (media.FontFamily is { } family)
        {
            IReadOnlyList<string> familyFiles = await detector.FindFontFamilyFilesAsync(
                family,
                Path.GetDirectoryName(path)!,
                token,
                path);

            IReadOnlyList<string> resolved = await detector.SelectFontFamilyFilesAsync(
                family,
                path,
                (fonts ?? []).Concat(familyFiles),
                token);

            foreach (string file in resolved)
            {
                await detector.ValidateAsync(media, file, token);
            }

            fonts = resolved;
        }

        // This is true only for a model that has a recorded fingerprint which the new file fails
        // to match. A model without a fingerprint, and any other kind, gives false.
        bool synchronize = media.Kind == MissingMediaKind.Model
                           && media.Fingerprint is not null
                           && !await MissingMediaService.MatchesFingerprintAsync(
                               media,
                               path,
                               source as ModelSource,
                               token);

        return new(selection with { FontFiles = fonts }, source, synchronize);
    }

    public static MissingMediaRepair? Create(
        Scene scene,
        HistoryManager history,
        FontManager fonts,
        Action reloadFonts,
        IReadOnlyList<MediaReference> references,
        IReadOnlyList<Item> items,
        bool includeRecoveryProtected = false)
    {
        // Only file sources are indexed, keyed by kind and URI, so one selection can reach every
        // reference that shares its original file.
        ILookup<(MissingMediaKind?, Uri), MediaReference> lookup = references
            .Where(reference => reference.Value is IFileSource)
            .ToLookup(reference => (MissingMediaService.GetKind(reference.Value), ((IFileSource)reference.Value).Uri));

        // A recovery document is the currently open scene, loaded from a
        // proxy. Its references may be patched so the live graph can render,
        // but the recovery file must remain untouched. Repairing it during
        // its deliberate session would persist those live-only bindings into
        // the proxy. Other document elements remain repairable.
        HashSet<object> protectedSources = references.Where(reference =>
                !includeRecoveryProtected && reference.Element?.IsRecoveryProtected == true)
            .Select(reference => reference.Value)
            .ToHashSet(ReferenceEqualityComparer.Instance);
        List<Item> expanded = [];

        foreach (Item item in items)
        {
            MissingMedia media = item.Selection.Media;
            // Entries with no expected URI, such as font families, have nothing to match and are
            // passed through unchanged.
            if (media.ExpectedUri is not { } originalUri)
            {
                expanded.Add(item);
                continue;
            }

            IEnumerable<MediaReference> matches = lookup[(media.Kind, originalUri)];
            if (!matches.Any())
            {
                // A single selection with no matching reference makes the whole creation fail,
                // rather than skipping just that entry.
                return null;
            }

            MissingMediaReference[] refs = matches
                .Where(reference => !protectedSources.Contains(reference.Value))
                .Select(reference => new MissingMediaReference((IFileSource)reference.Value, reference.Element))
                .ToArray();

            // If every match is recovery-protected, the item is dropped and creation continues.
            if (refs.Length > 0)
            {
                expanded.Add(item with { Selection = item.Selection with { Media = media with { References = refs } } });
            }
        }

        return new(scene, history, fonts, reloadFonts, expanded.ToArray());
    }

    /// <summary>
    /// Points every reference of each item at its checked replacement as one undoable step, moves the
    /// recorded fingerprints to the new files, copies picked font files into
    /// <paramref name="fontsDirectory"/> and reloads the fonts. Until <see cref="Commit"/>, Dispose
    /// undoes all of it.
    /// </summary>
    public async Task ApplyAsync(string fontsDirectory, CancellationToken token)
    {
        var fingerprints = new Dictionary<string, MediaFileFingerprint>(_scene.MediaFingerprints);
        foreach (Item item in _items)
        {
            if (item.Selection.Media is { ExpectedUri: { } expected, Fingerprint: not null })
            {
                fingerprints.Remove(expected.LocalPath);
                fingerprints[item.Selection.NewPath] = await MediaFileFingerprint.ReadAsync(item.Selection.NewPath, token);
            }
        }

        int undoCount = _history.State.UndoCount;
        _history.ExecuteInTransaction(() =>
        {
            foreach (Item item in _items)
            {
                foreach (MissingMediaReference reference in item.Selection.Media.References)
                {
                    // The source may be held anywhere below the element, as MediaReferenceIndex found it.
                    CoreSerializer.Visit(reference.Element, visit =>
                    {
                        foreach (IProperty property in (visit.Value as EngineObject)?.Properties
                            .Where(property => ReferenceEquals(property.Value, reference.Source)) ?? [])
                        {
                            property.Value = item.ValidatedSource;
                            _rollback.Add(() => property.Value = reference.Source);
                        }

                        return false;
                    });
                }
            }
        }, cancellationToken: token);
        _step = _history.State.UndoCount > undoCount ? _history.UndoTransactions.First() : null;
        _scene.SetMediaFingerprints(fingerprints);

        string[] fonts = [.. _items.SelectMany(item => item.Selection.FontFiles ?? [])];
        if (fonts.Length > 0)
        {
            _fontsDirectory = fontsDirectory;
            _originalFonts = Directory.Exists(fontsDirectory) ? [.. Directory.GetFiles(fontsDirectory)] : [];
            Directory.CreateDirectory(fontsDirectory);
            foreach (string font in fonts)
            {
                string destination = Path.Combine(fontsDirectory, Path.GetFileName(font));
                if (!File.Exists(destination)) File.Copy(font, destination);
            }

            _reloadFonts();
        }
    }

    public void Commit() => _committed = true;

    public void Dispose()
    {
        // A committed repair, or one with nothing recorded to undo, leaves the scene and the font
        // files as they are.
        if (_committed || (_rollback.Count == 0 && _originalFonts is null))
        {
            return;
        }

        // Rollback runs with history recording suppressed, so the undo itself adds no undo
        // entries, and the repair's own step is dropped so neither Undo nor Redo brings it back.
        using (_history.SuppressRecording())
        {
            foreach (Action rollback in _rollback)
            {
                rollback();
            }
        }

        if (_step is not null) _history.Discard(_step);

        _scene.SetMediaFingerprints(_fingerprints);

        if (_originalFonts is not null)
        {
            try
            {
                if (Directory.Exists(_fontsDirectory))
                {
                    // Only files missing from the original snapshot are deleted, and fonts are
                    // reloaded afterwards. A failure here is logged instead of thrown, so disposal
                    // still finishes.
                    foreach (string file in Directory.GetFiles(_fontsDirectory!).Where(file => !_originalFonts.Contains(file)))
                    {
                        File.Delete(file);
                    }
                }

                _reloadFonts();
            }
            catch (Exception exception)
            {
                s_logger.LogWarning(exception, "Could not roll back copied repair fonts.");
            }
        }
    }

    /// <summary>
    /// Pairs a selection with its validated source and a flag that says whether the model's
    /// geometry needs synchronizing.
    /// </summary>
    internal sealed record Item(
        MediaRepairSelection Selection,
        IFileSource ValidatedSource,
        bool SynchronizeModelGeometry);
}

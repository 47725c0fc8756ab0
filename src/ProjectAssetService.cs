/*
 * Plans and carries out asset clean-up for a project. Analyze compares the editor's live
 * references and each saved document's references with the files on disk. It builds a preview with
 * three lists: outside sources to copy into the resources folder, unreferenced resource files to
 * move into a per-batch trash folder, and trashed files that can be restored, plus the relinks
 * each copied item needs. ApplyAsync accepts only selections that still match that analysis, then
 * collects, moves or deletes them. Collection stages copies, relinks sources, saves the affected
 * documents in one storage transaction and undoes the relinks on failure. Inspect reuses Analyze
 * to describe every asset.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using Beutl.Editor.Services;
using Beutl.Graphics3D.Models;
using Beutl.IO;
using Beutl.Logging;
using Beutl.Media.Decoding;
using Beutl.ProjectSystem;
using Beutl.Serialization;
using Microsoft.Extensions.Logging;

namespace Beutl.Editor;

/// <summary>
/// Apart from the decoder registry and the validator built from it, every lookup table is local to
/// a single Analyze or ApplyAsync call.
/// </summary>
internal sealed class ProjectAssetService
{
    /// <summary>
    /// Re-checks the selection against the given analysis before touching any file. Each distinct
    /// selected path must still be listed for this action, still be applicable, and list the same
    /// files in the same order. Otherwise the whole call fails with
    /// ProjectAssetPlanChangedException and nothing changes. Only Collect returns objects, namely
    /// the documents it saved; the other actions return an empty collection.
    /// </summary>
    internal async Task<IReadOnlyCollection<CoreObject>> ApplyAsync(
        Project project,
        ProjectAssetPaths paths,
        Analysis current,
        ProjectAssetAction action,
        IReadOnlyList<ProjectAssetItem> selected,
        CancellationToken token,
        Action? beforeCollectionSave = null)
    {
        // ToDictionary throws if the preview lists a path twice, so paths must be unique within
        // one action's list.
        var latest = current.Preview.ForAction(action).ToDictionary(item => item.Path, StringComparer.Ordinal);
        var approved = new List<ProjectAssetItem>(selected.Count);
        // Duplicates in the selection are dropped by path, so an item selected twice is applied
        // once.
        foreach (ProjectAssetItem selectedItem in selected.DistinctBy(item => item.Path))
        {
            if (!latest.TryGetValue(selectedItem.Path, out ProjectAssetItem? latestItem) ||
                !latestItem.CanApply(action) ||
                !latestItem.Files.SequenceEqual(selectedItem.Files))
            {
                throw new ProjectAssetPlanChangedException();
            }

            // The analysis copy is applied rather than the caller's, so stamps and destinations
            // come from the plan just matched.
            approved.Add(latestItem);
        }

        // An empty selection returns at once without touching any file or document.
        if (approved.Count == 0)
            return [];

        if (action == ProjectAssetAction.Collect)
        {
            return await CollectAsync(project, paths, approved, current.Sources, token, beforeCollectionSave);
        }

        if (action == ProjectAssetAction.Delete)
        {
            // Deletion and moving do synchronous file I/O, so they run on the thread pool; both
            // also check the token per file.
            await Task.Run(() => Delete(paths, approved, token), token);
        }
        else
        {
            // Any other action moves each file from its Path to its planned Destination; the
            // direction comes entirely from the plan built by Analyze.
            await Task.Run(() => Move(paths, approved, token), token);
        }

        return [];
    }

    /// <summary>
    /// Copies each item into staging, validates the copies, relinks every use and saves all
    /// affected documents in one transaction. Validation and writability checks finish before
    /// beforeSave runs and before any source is relinked, so a failure there leaves the editor
    /// state untouched. preserveCopies decides whether Cleanup keeps the copied files. It becomes
    /// true after a committed save, or when rollback could not fully restore the earlier state,
    /// because saved documents or live sources may then still point at the copies.
    /// </summary>
    private async Task<IReadOnlyCollection<CoreObject>> CollectAsync(
        Project project,
        ProjectAssetPaths paths,
        List<ProjectAssetItem> items,
        Dictionary<string, List<Relink>> sources,
        CancellationToken token,
        Action? beforeSave)
    {
        ProjectAssetCollection? copies = null;
        bool preserveCopies = false;
        try
        {
            // copies is assigned inside the lambda; if CreateStaged throws, it stays null and the
            // outer finally has nothing to clean up. Every file of each item, a model's
            // satellites included, is handed to staging.
            await Task.Run(() => copies = ProjectAssetCollection
                .CreateStaged(items.SelectMany(item => item.Files), paths, token), token);
            // Maps a destination to the model validated there; the relink step later passes that
            // model so model sources are relinked with their checked state.
            var validated = new Dictionary<string, ModelSource>(StringComparer.Ordinal);
            // Reference equality keeps distinct objects apart even if they compare equal; the
            // project is always in the set, so it is saved along with its scenes.
            var targets = new HashSet<CoreObject>(ReferenceEqualityComparer.Instance) { project };
            foreach (ProjectAssetItem item in items)
            {
                // Uses whose source has no media kind are not validated. The rest are checked once
                // per pair of kind and destination, so several uses of one file with one kind
                // share a single validation.
                foreach ((MissingMediaKind? kind, string destination, Uri uri) in sources[item.Path]
                    .Select(link => (kind: MissingMediaService.GetKind(link.Use.Source), destination: link.Destination, uri: link.Use.Uri))
                    .Where(link => link.kind.HasValue)
                    .DistinctBy(link => (link.kind, link.destination)))
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        var missing = new MissingMedia(kind!.Value, uri, null, [], null);
                        if (await _validator.ValidateAsync(missing, destination, token) is
                            ModelSource model)
                        {
                            // For a model, the canonical destinations of the planned satellite
                            // files (every file after the first) must equal the dependencies read
                            // from the copy, with the main file left out. Example: planned
                            // {car.mtl, tex/a.png} against dependencies {car.gltf, car.mtl,
                            // tex/a.png}, where car.gltf is the main file, passes. A dependency
                            // still resolving outside the planned set fails.
                            var modelFiles = item.Files.Skip(1)
                                .Select(file => FilePathComparison.ResolveCanonicalPath(file.Destination))
                                .ToHashSet(StringComparer.Ordinal);
                            string main = FilePathComparison.ResolveCanonicalPath(item.Destination);
                            if (!modelFiles.SetEquals(
                                model.Dependencies.Select(FilePathComparison.ResolveCanonicalPath)
                                    .Where(file => file != main)))
                            {
                                throw new IOException("The copied model does not resolve all of its dependencies inside the project.");
                            }
                            validated.Add(destination, model);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        throw new ProjectAssetValidationException(uri.LocalPath, ex);
                    }
                }
            }

            // Every document holding a use of a collected source joins the save set, together with
            // its ancestors.
            foreach (CoreObject target in
                items.SelectMany(item => sources[item.Path]).SelectMany(link => link.Use.Documents))
            {
                AutoSaveService.AddObjectWithAncestors(target, targets);
            }
            // All save targets must be writable before the caller's hook runs and before anything
            // changes.
            foreach (CoreObject target in targets) paths.RequireWritable(target.Uri.LocalPath);
            beforeSave?.Invoke();

            // The current fingerprint arrays of each scene are copied so the catch block can put
            // them back if the collection fails.
            var rollbackFingerprints = targets.OfType<Scene>().ToDictionary(
                scene => scene, scene => scene.MediaFingerprints.ToArray());
            // Each entry records a use and, for model sources, the state captured before
            // relinking; popping restores the newest change first.
            var undo = new Stack<(
                ProjectAssetReferences.Use Use, ModelSource? State)>();
            StorageWriteTransaction transaction = StorageWriteTransaction.Begin();
            try
            {
                foreach (ProjectAssetItem item in items)
                {
                    foreach (var (use, destination) in sources[item.Path])
                    {
                        token.ThrowIfCancellationRequested();
                        // A source whose current URI no longer equals the one recorded during
                        // analysis has changed meanwhile, so the collection is abandoned before it
                        // is relinked.
                        if (use.Source.Uri != use.Uri)
                            throw new ProjectAssetPlanChangedException();
                        // The undo entry is pushed before the relink, so a relink that throws is
                        // still reverted.
                        undo.Push((use, (use.Source as ModelSource)?.CaptureState()));
                        // Model sources receive the ModelSource validated at their destination;
                        // other sources get null from GetValueOrDefault.
                        ResourceRelocationService.RelinkFileSource(use.Source,
                            UriHelper.CreateFromPath(destination),
                            validated.GetValueOrDefault(destination),
                            rebuildExteriorModel: false);
                    }
                }

                await StoreDocumentsAsync(paths, targets, copies, transaction, token);
                // Only after StoreDocumentsAsync has committed the transaction are the copies kept
                // for good.
                preserveCopies = true;
            }
            catch
            {
                // When Rollback returns false, the copies are kept, since documents written in the
                // transaction may still reference them.
                preserveCopies = !transaction.Rollback();
                while (undo.TryPop(out var state))
                {
                    try
                    {
                        ResourceRelocationService.RelinkFileSource(
                            state.Use.Source, state.Use.Uri, state.State, rebuildExteriorModel: false);
                    }
                    catch (Exception ex)
                    {
                        // A source left pointing at its destination still needs the copy, so a
                        // failed restore also keeps the copies. The loop continues so the other
                        // sources are still restored.
                        preserveCopies = true;
                        s_logger.LogError(
                            ex, "Could not restore the source at {Uri} after a failed collection.", state.Use.Uri);
                    }
                }

                foreach ((Scene scene, KeyValuePair<string, MediaFileFingerprint>[] fingerprints) in rollbackFingerprints)
                {
                    scene.SetMediaFingerprints(fingerprints);
                }
                // The original exception propagates once the in-memory state has been rolled back.
                throw;
            }
            finally
            {
                transaction.Dispose();
            }

            // The returned set holds every document that was saved, the project included.
            return targets;
        }
        finally
        {
            // This also runs when validation or relinking failed, so staged copies are removed
            // unless preserveCopies was set.
            if (copies is not null)
                await Task.Run(() => copies!.Cleanup(preserveCopies));
        }
    }

    /// <summary>
    /// Serializes every document on the calling thread, then writes them and verifies the copies on
    /// the thread pool, committing the transaction last. Documents that are neither projects nor
    /// scenes are prepared first, then scenes, then the project. For example, an element, a scene
    /// and the project sort as 0, 1, 2. Each PrepareStoreToUri call receives the files already
    /// prepared in this batch.
    /// </summary>
    private static Task StoreDocumentsAsync(
        ProjectAssetPaths paths,
        HashSet<CoreObject> documents,
        ProjectAssetCollection? copies,
        StorageWriteTransaction transaction,
        CancellationToken token)
    {
        var used = new HashSet<string>(StringComparer.Ordinal);
        var writes = new List<(string File, Action Commit)>();
        foreach (CoreObject document in documents.OrderBy(document => document is Project ? 2 :
            document is Scene ? 1 : 0))
        {
            token.ThrowIfCancellationRequested();
            string file = document.Uri.LocalPath;
            writes.Add((file, CoreSerializer.PrepareStoreToUri(document, used)));
            used.Add(file);
        }

        // Before the commit, each staged copy must still have an unchanged source and a writable,
        // existing destination, and RequirePublishedParents must pass. Any failure throws before
        // transaction.Commit and leaves the rollback to the caller.
        return Task.Run(() =>
        {
            foreach ((string file, Action commit) in writes)
            {
                token.ThrowIfCancellationRequested();
                // Writability is checked again just before each write, because the file system may
                // have changed since the earlier check.
                paths.RequireWritable(file);
                commit();
            }

            // copies is non-null here because CollectAsync calls this only after staging
            // succeeded.
            foreach (ProjectAssetCollection.StagedFile item in copies!.Files)
            {
                token.ThrowIfCancellationRequested();
                ProjectAssetFile file = item.File;
                RequireUnchanged(file);
                paths.RequireWritable(file.Destination);
                if (!File.Exists(file.Destination))
                    throw new ProjectAssetPlanChangedException();
            }

            copies.RequirePublishedParents(token);
            transaction.Commit();
        }, token);
    }

    /// <summary>
    /// Deletes every file of every item in order, with no rollback. Each file is re-checked for
    /// writability and an unchanged stamp right before deletion. On cancellation it throws
    /// ProjectAssetDeleteCanceledException carrying the number already deleted, for example 3 of 5.
    /// An I/O failure propagates, and the earlier deletions stay done.
    /// </summary>
    private static void Delete(ProjectAssetPaths paths, List<ProjectAssetItem> items, CancellationToken token)
    {
        int deleted = 0;
        foreach (ProjectAssetFile file in items.SelectMany(item => item.Files))
        {
            if (token.IsCancellationRequested)
                throw new ProjectAssetDeleteCanceledException(deleted, token);
            paths.RequireWritable(file.Path);
            RequireUnchanged(file);
            File.Delete(file.Path);
            deleted++;
        }
    }

    /// <summary>
    /// Moves each file to its destination. On any failure it moves the already moved files back,
    /// newest first, then removes directories it created that are now empty.
    /// </summary>
    private static void Move(ProjectAssetPaths paths, List<ProjectAssetItem> items, CancellationToken token)
    {
        var moved = new Stack<ProjectAssetFile>();
        // Directories created by this call, with the deepest on top, so removal works from the
        // inside out.
        var createdDirectories = new Stack<string>();
        try
        {
            foreach (ProjectAssetFile file in items.SelectMany(item => item.Files))
            {
                token.ThrowIfCancellationRequested();
                paths.RequireWritable(file.Path);
                RequireUnchanged(file);
                // The destination must be writable too; its missing parent directories are created
                // and recorded for a possible rollback.
                paths.RequireWritable(file.Destination);
                CreateParentDirectories(file.Destination, createdDirectories);
                File.Move(file.Path, file.Destination);
                moved.Push(file);
            }
        }
        catch (Exception ex)
        {
            // Failures of single move-backs are collected rather than stopping the loop, so every
            // moved file is still tried.
            List<Exception> rollbackFailures = [];
            while (moved.TryPop(out ProjectAssetFile? file))
            {
                try
                {
                    paths.RequireWritable(file.Destination);
                    paths.RequireWritable(file.Path);
                    File.Move(file.Destination, file.Path);
                }
                catch (Exception rollback)
                    when (rollback is IOException or UnauthorizedAccessException)
                {
                    // The message names the destination, so a file that stayed behind can be
                    // found.
                    rollbackFailures.Add(new IOException(
                        "The file is still stored at " + file.Destination + ".", rollback));
                }
            }

            RemoveEmptyDirectories(paths, createdDirectories);
            // If any move-back failed, the caller gets an AggregateException whose first entry is
            // the original error; otherwise the original exception is rethrown unchanged.
            if (rollbackFailures.Count > 0)
            {
                Exception[] exceptions = new Exception[1 + rollbackFailures.Count];
                exceptions[0] = ex;
                rollbackFailures.CopyTo(exceptions, 1);
                throw new AggregateException(exceptions);
            }
            throw;
        }
    }

    /// <summary>
    /// A null stamp means the file could not be read during planning, which counts as a change.
    /// Otherwise the stamp is read again from disk and must equal the planned one. A file edited or
    /// replaced since analysis is therefore never moved or deleted.
    /// </summary>
    private static void RequireUnchanged(ProjectAssetFile file)
    {
        if (file.Stamp is null || ProjectAssetStamp.Read(file.Path) != file.Stamp)
            throw new ProjectAssetPlanChangedException();
    }

    /// <summary>
    /// Walks up from the file's parent to the nearest existing directory, creates the whole path
    /// and records only the directories that were missing. Example: for /p/Trash/b/clips/a.mp4 with
    /// /p/Trash existing, missing receives /p/Trash/b/clips, then /p/Trash/b. Enumerating that
    /// stack yields /p/Trash/b first, so created ends with /p/Trash/b/clips on top. Reaching a root
    /// with no existing directory throws IOException.
    /// </summary>
    private static void CreateParentDirectories(string file, Stack<string> created)
    {
        string directory = Path.GetDirectoryName(file) ??
            throw new IOException($"No parent directory for '{file}'.");
        var missing = new Stack<string>();
        for (string current = directory;
            !Directory.Exists(current);
            current = Path.GetDirectoryName(current) ??
                throw new IOException($"No existing parent directory for '{directory}'."))
        {
            missing.Push(current);
        }

        // Recording happens after creation, so if CreateDirectory throws, nothing is recorded for
        // cleanup.
        Directory.CreateDirectory(directory);
        foreach (string item in missing) created.Push(item);
    }

    /// <summary>
    /// Visits directories in stack order, deepest first, and deletes each only if it is writable
    /// and empty. A parent emptied by removing its child is therefore removed too, while one still
    /// holding an entry stays.
    /// </summary>
    private static void RemoveEmptyDirectories(ProjectAssetPaths paths, Stack<string> directories)
    {
        foreach (string directory in directories)
        {
            try
            {
                if (paths.IsWritable(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                    Directory.Delete(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Stale move-created parents are only hygiene; never hide a failed file rollback.
                s_logger.LogDebug(ex, "Could not remove the empty asset directory {Path}.", directory);
            }
        }
    }

    /// <summary>
    /// Shared logger for rollback and clean-up messages from the static helpers.
    /// </summary>
    private static readonly ILogger s_logger = Log.CreateLogger<ProjectAssetService>();
    /// <summary>
    /// Serialized type name of Model3D, compared with a JSON object's $type to recognise saved
    /// model objects.
    /// </summary>
    private static readonly string s_modelType = TypeFormat.ToString(typeof(Model3D));

    /// <summary>
    /// Model extensions, compared case-insensitively; they select clean-up candidates, infer kinds
    /// and trigger dependency reads of saved model files.
    /// </summary>
    private static readonly HashSet<string> s_modelExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".obj", ".fbx", ".gltf", ".glb", ".dae", ".stl", ".ply", ".blend", ".3ds"
    };

    /// <summary>
    /// The validator is built from the same decoder registry that is used for extension lookups.
    /// </summary>
    public ProjectAssetService(DecoderRegistry decoders)
    {
        _decoders = decoders;
        _validator = new(_ => false, _decoders, null);
    }

    private readonly MissingMediaService _validator;
    private DecoderRegistry _decoders;

    /// <summary>
    /// Builds the preview and the relink table. It covers outside sources to collect, resource
    /// files nothing references to move into Trash/&lt;batch&gt;, and files under trash batch
    /// folders that can be restored. Saved documents are read first, so references stored on disk
    /// but not loaded in the editor still count as used. If reading fails, the analysis goes on but
    /// is flagged incomplete, and every clean-up item then carries IncompleteReferences, or
    /// SharedReference when another project file is present.
    /// </summary>
    internal Analysis Analyze(
        ProjectAssetPaths paths, ProjectAssetReferences references, Guid batch, CancellationToken token)
    {
        FilePathComparison.ResolutionContext canonical
            = FilePathComparison.CreateResolutionContext();
        var used = references.InUse.Select(canonical.ResolveCanonicalPath)
            .ToHashSet(StringComparer.Ordinal);
        var retained = references.RetainedByHistory.Select(canonical.ResolveCanonicalPath)
            .ToHashSet(StringComparer.Ordinal);
        var sources = new Dictionary<string, List<Relink>>(StringComparer.Ordinal);
        // Maps the canonical path of a model's satellite file to that model's item path and
        // planned destination, so a separate source naming the same file reuses that copy.
        var satelliteDestinations
            = new Dictionary<string, (string ModelPath, string Destination)>(StringComparer.Ordinal);
        // Destinations already planned in this pass, compared ignoring case, so outside files
        // named clip.mp4 and CLIP.mp4 get distinct names such as clip.mp4 and CLIP_1.mp4.
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var external = new List<ProjectAssetItem>();
        bool shared = false;
        bool incomplete = references.Incomplete;
        try
        {
            string[] documents = ProjectAssetPaths.EnumerateFiles(paths.Root, token)
                .Where(IsProjectDocument).ToArray();
            // Any other .bep file under the root marks the folder as shared, which blocks both
            // collection and clean-up.
            shared = documents.Any(file => HasExtension(file, "bep") &&
                !string.Equals(canonical.ResolveCanonicalPath(file), paths.ProjectFile, StringComparison.Ordinal));
            // Documents found on disk and those the editor knows about are both read; repeats are
            // skipped by canonical path.
            ReadSavedReferences(documents
                .Concat(references.Documents)
                .Where(IsProjectDocument), used, canonical, paths, token);
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // After a read or parse failure, used may lack some references, so the analysis is
            // flagged rather than trusted.
            incomplete = true;
            s_logger.LogWarning(
                ex, "Could not check every saved reference before organizing project assets.");
        }

        // Groups containing a model source come first, then groups by ordinal path, so model
        // satellites are registered before plain sources naming the same file are planned.
        foreach (var group in references.Sources.Values
            .GroupBy(use => canonical.ResolveCanonicalPath(use.Uri.LocalPath))
            .OrderByDescending(group => group.Any(use => use.Source is ModelSource))
            .ThenBy(group => group.Key, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            var uses = group.ToArray();
            // A group is skipped only when every file of every use lies inside the project both as
            // written and after canonical resolution; a path inside the project that resolves
            // outside still counts as external.
            if (uses.All(use => use.Files.All(file =>
                     paths.IsInside(file) && paths.IsInside(canonical.ResolveCanonicalPath(file)))))
            {
                continue;
            }

            bool model = uses.Any(use => use.Source is ModelSource);
            // A non-model group whose file is already a satellite of a planned model is planned
            // against the model's destination for that file.
            string? existingDestination = !model && satelliteDestinations.TryGetValue(group.Key, out var destination)
                ? destination.Destination
                : null;
            ProjectAssetItem item = PlanCollection(paths, uses, references, planned, shared, existingDestination);
            // If that plan is collectable, its uses are relinked as part of the model's item
            // rather than listed separately; otherwise the group becomes its own item.
            if (existingDestination is not null && item.CanApply(ProjectAssetAction.Collect))
            {
                sources[satelliteDestinations[group.Key].ModelPath]
                    .AddRange(uses.Select(use => new Relink(use, existingDestination)));
            }
            else
            {
                external.Add(item);
                sources.Add(item.Path, [.. uses.Select(use => new Relink(use, item.Destination))]);
                if (model && item.CanApply(ProjectAssetAction.Collect))
                {
                    // Satellites are registered only for collectable models, and TryAdd keeps the
                    // first model that claimed a file.
                    foreach (ProjectAssetFile file in item.Files.Skip(1))
                    {
                        satelliteDestinations.TryAdd(
                            canonical.ResolveCanonicalPath(file.Path),
                            (item.Path, file.Destination));
                    }
                }
            }
        }

        // One issue covers all clean-up items. SharedReference takes precedence over
        // IncompleteReferences, which takes precedence over UnsafePath when Resources or Trash is
        // not writable. Null lets clean-up proceed.
        ProjectAssetIssue? cleanupIssue = shared
            ? ProjectAssetIssue.SharedReference
            : incomplete
                ? ProjectAssetIssue.IncompleteReferences
                : paths.IsWritable(paths.Resources) && paths.IsWritable(paths.Trash)
                    ? null
                    : ProjectAssetIssue.UnsafePath;

        var unused = new List<ProjectAssetItem>();
        // Only files with a media extension are clean-up candidates: image patterns, registered
        // video and audio extensions, model extensions, .cube and .mtl.
        HashSet<string> mediaExtensions = MediaFileMatcher.ImagePatterns
            .Concat(_decoders.FileExtensions.RegisteredVideo)
            .Concat(_decoders.FileExtensions.RegisteredAudio)
            .Select(DecoderFileExtensions.Normalize)
            .Concat(s_modelExtensions)
            .Concat([".cube", ".mtl"])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        string fonts = Path.Combine(paths.Resources, "fonts");
        if (paths.IsWritable(paths.Resources))
        {
            foreach (string file in ProjectAssetPaths.EnumerateFiles(paths.Resources, token))
            {
                // Do not adopt arbitrary user content. The existing packaged-font area is excluded.
                if (!mediaExtensions.Contains(Path.GetExtension(file)) || ProjectAssetPaths.IsBelow(fonts, file))
                    continue;
                string canonicalPath = canonical.ResolveCanonicalPath(file);
                // Referenced files stay. The rest are planned into the batch folder at the same
                // relative path; for example Resources/clips/a.mp4 goes to Trash/<batch as 32 hex
                // digits>/clips/a.mp4.
                if (used.Contains(canonicalPath))
                    continue;
                string destination = Path.Combine(
                    paths.Trash, batch.ToString("N"), Path.GetRelativePath(paths.Resources, file));
                // When no general issue applies, a file kept only by edit history is still listed
                // but is blocked with EditHistory.
                unused.Add(PlanMove(file, destination, cleanupIssue ??
                    (retained.Contains(canonicalPath) ? ProjectAssetIssue.EditHistory : null)));
            }
        }

        var quarantined = new List<ProjectAssetItem>();
        if (paths.IsWritable(paths.Trash) && Directory.Exists(paths.Trash))
        {
            // Only writable subfolders named as a GUID in N format count as trash batches; other
            // folders in Trash are ignored.
            foreach (string batchDirectory in Directory.EnumerateDirectories(paths.Trash))
            {
                if (!Guid.TryParseExact(Path.GetFileName(batchDirectory), "N", out _) ||
                    !paths.IsWritable(batchDirectory))
                {
                    continue;
                }
                foreach (string file in ProjectAssetPaths.EnumerateFiles(batchDirectory, token))
                {
                    // Restoring puts the file back under Resources at its path relative to the
                    // batch folder.
                    string destination = Path.Combine(paths.Resources, Path.GetRelativePath(batchDirectory, file));
                    string canonicalPath = canonical.ResolveCanonicalPath(file);
                    // With incomplete or shared references, the general issue applies. Otherwise a
                    // trashed file that is referenced gets InUse, and one kept only by history
                    // gets EditHistory.
                    ProjectAssetIssue? issue = (incomplete || shared)
                        ? cleanupIssue
                        : used.Contains(canonicalPath)
                            ? ProjectAssetIssue.InUse
                            : retained.Contains(canonicalPath)
                                ? ProjectAssetIssue.EditHistory
                                : null;
                    // RestoreIssue is set only for files with no other issue. An unwritable
                    // destination gives UnsafePath and an existing one gives DestinationExists, so
                    // a restore never overwrites a file.
                    ProjectAssetIssue? restoreIssue = issue is null
                        ? (paths.IsWritable(destination)
                            ? ProjectAssetPaths.GetAttributes(destination) is null
                                ? null
                                : ProjectAssetIssue.DestinationExists
                            : ProjectAssetIssue.UnsafePath)
                        : null;
                    quarantined.Add(PlanMove(file, destination, issue) with
                    {
                        RestoreIssue = restoreIssue
                    });
                }
            }
        }

        // Sources is keyed by each external item's Path, the key ApplyAsync and Inspect look up.
        return new(new(batch, Sort(external), Sort(unused), Sort(quarantined), cleanupIssue), sources);
    }

    /// <summary>
    /// Sorts case-insensitively with an ordinal tie-break, so paths that differ only in case still
    /// come out in a fixed order.
    /// </summary>
    private static ProjectAssetItem[] Sort(List<ProjectAssetItem> items) => items
        .OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
        .ThenBy(item => item.Path, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Plans the copy of one outside source group. A model is copied into a folder named after its
    /// file without the extension, with its files laid out relative to the layout root; any other
    /// source becomes one file under its own name. Issues are taken in order: SharedReference,
    /// UnsafePath, inconsistent model uses as UnsafePath, then Missing for an unstamped file. An
    /// I/O error yields one unstamped file marked Unavailable.
    /// </summary>
    private static ProjectAssetItem PlanCollection(
        ProjectAssetPaths paths,
        ProjectAssetReferences.Use[] uses,
        ProjectAssetReferences references,
        HashSet<string> destinations,
        bool shared,
        string? existingDestination)
    {
        // A model use, when present, picks the source, so the model's main file names the item.
        ProjectAssetReferences.Use first = uses.FirstOrDefault(use => use.Source is ModelSource) ?? uses[0];
        string source = Path.GetFullPath(first.Uri.LocalPath);
        bool model = first.Source is ModelSource;
        string name = model ? Path.GetFileNameWithoutExtension(source) : Path.GetFileName(source);
        string destination = Path.Combine(paths.Resources, name);
        try
        {
            // Collection is blocked when the folder is shared, when another editor holds one of
            // the sources, or when any referring document is not a writable local file that could
            // be saved with the new link.
            ProjectAssetIssue? issue = !shared && !uses.Any(use => references.OtherEditorSources.Contains(use.Source) ||
                    use.Documents.Any(doc => doc.Uri is not { IsFile: true } uri || !paths.IsWritable(uri.LocalPath)))
                ? null
                : ProjectAssetIssue.SharedReference;
            issue ??= paths.IsWritable(paths.Resources) ? null : ProjectAssetIssue.UnsafePath;
            // A free name is reserved only for plans without an issue; blocked items keep the
            // unreserved Resources/name.
            if (issue is null)
                destination = existingDestination
                    ?? FindDestination(paths.Resources, name, destinations);
            // All model uses in the group must name the same file and the same file set; otherwise
            // the item is blocked as UnsafePath.
            if (model && uses.Where(use => use.Source is ModelSource)
                .Any(use => use.Uri.LocalPath != first.Uri.LocalPath ||
                    !use.Files.ToHashSet(StringComparer.Ordinal).SetEquals(first.Files)))
            {
                issue ??= ProjectAssetIssue.UnsafePath;
            }
            ProjectAssetFile[] files;
            if (model)
            {
                var layout = ResourceRelocationService.GetModelFileLayout(source, first.Files);
                // Each model file keeps its path relative to the layout root; with root /x/car and
                // destination Resources/car, /x/car/tex/a.png goes to Resources/car/tex/a.png.
                files = layout.Files.Select(file => PlanFile(
                    file, Path.Combine(destination, Path.GetRelativePath(layout.Root, file)))).ToArray();
            }
            else
            {
                files = [PlanFile(source, destination)];
            }
            if (files.Any(file => file.Stamp is null)) issue ??= ProjectAssetIssue.Missing;
            return new(files, issue);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(
                [new(source, destination, null)],
                ProjectAssetIssue.Unavailable);
        }
    }

    /// <summary>
    /// Appends _1, _2 and so on before the extension until a name neither exists on disk nor is
    /// already planned, and reserves that name in planned. Example: clip.mp4 exists and clip_1.mp4
    /// was planned for an earlier item, so clip_2.mp4 is returned; a model folder named car becomes
    /// car_1.
    /// </summary>
    private static string FindDestination(string directory, string name, HashSet<string> planned)
    {
        string candidate = Path.Combine(directory, name);
        for (int index = 1;
            ProjectAssetPaths.GetAttributes(candidate) is not null || !planned.Add(candidate);
            index++)
        {
            candidate = Path.Combine(directory,
                $"{Path.GetFileNameWithoutExtension(name)}_{index}{Path.GetExtension(name)}");
        }
        return candidate;
    }

    /// <summary>
    /// The stamp read here is the one RequireUnchanged later compares against.
    /// </summary>
    private static ProjectAssetFile PlanFile(string source, string destination)
        => new(source, destination, ProjectAssetStamp.Read(source));

    /// <summary>
    /// A given issue always wins. Otherwise an unreadable stamp gives Missing and an I/O error
    /// gives Unavailable; the file then carries a null stamp and can never pass RequireUnchanged.
    /// </summary>
    private static ProjectAssetItem PlanMove(string source, string destination, ProjectAssetIssue? issue)
    {
        try
        {
            ProjectAssetFile file = PlanFile(source, destination);
            return new([file], issue ?? (file.Stamp is null ? ProjectAssetIssue.Missing : null));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new([new(source, destination, null)],
                issue ?? ProjectAssetIssue.Unavailable);
        }
    }

    private static bool HasExtension(string path, string extension)
        => Path.GetExtension(path).Equals("." + extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Project, scene and .belm files are the documents whose saved JSON is searched for
    /// references.
    /// </summary>
    private static bool IsProjectDocument(string path)
        => HasExtension(path, "bep") || HasExtension(path, "scene") || HasExtension(path, "belm");

    /// <summary>
    /// Reads each saved document as JSON and adds every referenced file inside the project to used.
    /// It follows links to further documents breadth-first and reads each only once by canonical
    /// path. Documents that do not exist are skipped. I/O and JSON errors propagate to Analyze,
    /// which then flags the analysis incomplete.
    /// </summary>
    private static void ReadSavedReferences(
        IEnumerable<string> documents, HashSet<string> used, FilePathComparison.ResolutionContext canonical,
        ProjectAssetPaths paths, CancellationToken token)
    {
        var pending = new Queue<string>(documents);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var visitedModels = new HashSet<string>(StringComparer.Ordinal);
        while (pending.TryDequeue(out string? document))
        {
            token.ThrowIfCancellationRequested();
            if (!seen.Add(canonical.ResolveCanonicalPath(document)) ||
                ProjectAssetPaths.GetAttributes(document) is null)
            {
                continue;
            }
            // Read, write and delete sharing lets the document be read while it is held open
            // elsewhere.
            using var input = new FileStream(
                document, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using JsonDocument json = JsonDocument.Parse(input);
            // Walks the JSON tree. modelReference is true only for the Source property of an
            // object whose $type is Model3D. sceneRoot is true only for the top object of a .scene
            // file, whose Elements object is skipped.
            void AddUri(JsonElement node, Uri baseUri,
                bool sceneRoot = false, bool modelReference = false)
            {
                switch (node.ValueKind)
                {
                    case JsonValueKind.Object:
                        bool model = node.TryGetProperty("$type", out JsonElement type) &&
                            type.ValueKind == JsonValueKind.String && type.ValueEquals(s_modelType);
                        foreach (JsonProperty property in node.EnumerateObject())
                        {
                            if (sceneRoot && property.NameEquals("Elements") &&
                                property.Value.ValueKind == JsonValueKind.Object)
                            {
                                continue;
                            }
                            AddUri(property.Value, baseUri, modelReference: model && property.NameEquals("Source"));
                        }
                        break;
                    case JsonValueKind.Array:
                        foreach (JsonElement child in node.EnumerateArray()) AddUri(child, baseUri);
                        break;
                    case JsonValueKind.String:
                        string? text = node.GetString();
                        // Strings without a dot are not treated as file references, except model
                        // sources, which are always resolved.
                        if (text is null || (!modelReference && !text.Contains('.'))) break;
                        Uri uri;
                        // For ordinary strings, a JsonException from resolution just means the
                        // text is not a reference; for a model source it propagates.
                        try { uri = UriHelper.ResolvePersistedReference(text, baseUri); }
                        catch (JsonException) when (!modelReference) { break; }
                        if (!uri.IsFile)
                        {
                            // Non-file URIs are ignored, except that a model source must be local,
                            // so that case aborts the document with a JsonException.
                            if (modelReference) throw new JsonException(
                                "A saved model source must reference a local file.");
                            break;
                        }
                        string path = uri.LocalPath;

                        // Linked documents are queued too, so references reachable only through
                        // them also count.
                        if (IsProjectDocument(path))
                            pending.Enqueue(path);
                        string canonicalRef = canonical.ResolveCanonicalPath(path);
                        // Only references inside the project are recorded here, since outside
                        // files are never clean-up candidates.
                        if (paths.IsInside(canonicalRef))
                            used.Add(canonicalRef);
                        // Explicit model sources, and existing files with a model extension, are
                        // opened once each so that all of the model's dependency files count as
                        // used.
                        if ((modelReference || (s_modelExtensions.Contains(Path.GetExtension(path)) &&
                                File.Exists(path))) &&
                            visitedModels.Add(path))
                        {
                            token.ThrowIfCancellationRequested();
                            used.UnionWith(ReadModelFiles(uri).Select(canonical.ResolveCanonicalPath));
                        }
                        break;
                }
            }
            AddUri(json.RootElement, UriHelper.CreateFromPath(document), HasExtension(document, "scene"));
        }
    }

    /// <summary>
    /// Loads the model to list its local files. Loader and native library failures, and a model
    /// with zero meshes, are turned into IOException so Analyze treats them like an unreadable
    /// document.
    /// </summary>
    private static IEnumerable<string> ReadModelFiles(Uri uri)
    {
        var model = new ModelSource();
        try { model.ReadFrom(uri); }
        catch (Exception ex)
            when (ex is InvalidOperationException or DllNotFoundException or
                BadImageFormatException or EntryPointNotFoundException)
        {
            throw new IOException(
                "Could not inspect the dependencies of model '" + uri.LocalPath + "'.", ex);
        }
        if (model.MeshCount == 0)
        {
            throw new IOException(
                "Model '" + uri.LocalPath + "' contains no readable meshes.");
        }
        return FileSourceFiles.EnumerateLocalPaths(model);
    }

    /// <summary>
    /// Reports every asset. It takes the three preview lists from a fresh analysis with a new batch
    /// GUID. It adds the referenced sources that analysis did not plan, which are the groups lying
    /// inside the project.
    /// </summary>
    internal Inspection Inspect(
        ProjectAssetPaths paths, ProjectAssetReferences references,
        CancellationToken token)
    {
        Analysis analysis = Analyze(paths, references, Guid.NewGuid(), token);
        FilePathComparison.ResolutionContext canonical
            = FilePathComparison.CreateResolutionContext();
        // Reference equality matches the exact source objects that Analyze attached to external
        // items.
        var externalSources = analysis.Sources.Values.SelectMany(links => links).Select(link => link.Use.Source)
            .ToHashSet(ReferenceEqualityComparer.Instance);
        AssetInfo[] unknown = references.Sources.Values.Where(use => !externalSources.Contains(use.Source))
            .GroupBy(use => canonical.ResolveCanonicalPath(use.Uri.LocalPath))
            .Select(group =>
            {
                var uses = group.ToArray();
                string source = (uses.FirstOrDefault(use => use.Source is ModelSource) ?? uses[0])
                    .Uri.LocalPath;
                // Each file is planned onto its own path only to get its stamp or issue, with the
                // main source path first and duplicates removed.
                ProjectAssetFile[] files = uses.SelectMany(use => use.Files)
                    .Prepend(source)
                    .Distinct(StringComparer.Ordinal)
                    .Select(path => PlanMove(path, path, null).Files[0]).ToArray();
                var item = new ProjectAssetItem(files, null);
                return Describe(item, uses);
            })
            .OrderBy(asset => asset.Item.Path, StringComparer.OrdinalIgnoreCase)
            .ThenBy(asset => asset.Item.Path, StringComparer.Ordinal)
            .ToArray();
        ProjectAssetPreview preview = analysis.Preview;
        AssetInfo Describe(ProjectAssetItem item, IEnumerable<ProjectAssetReferences.Use> uses)
        {
            token.ThrowIfCancellationRequested();
            // A model kind from any use takes precedence over other kinds. If no use has a kind,
            // it is inferred from the extension, and failing that it is reported as file.
            MissingMediaKind? kind = uses.Select(use => MissingMediaService.GetKind(use.Source))
                .OrderByDescending(value => value == MissingMediaKind.Model).FirstOrDefault(value => value.HasValue)
                    ?? InferFileKind(item.Path);
            // IsInsideProject uses the same two-sided check as Analyze, and element IDs are
            // deduplicated and sorted.
            return new(item, kind?.ToString().ToLowerInvariant() ?? "file",
                paths.IsInside(item.Path) && paths.IsInside(canonical.ResolveCanonicalPath(item.Path)),
                [.. uses.SelectMany(use => use.ElementIds ?? []).Distinct().Order()]);
        }
        return new(
            [.. preview.External.Select(item => Describe(item, analysis.Sources[item.Path].Select(link => link.Use)))],
            [.. preview.Unused.Select(item => Describe(item, []))],
            [.. preview.Quarantined.Select(item => Describe(item, []))],
            unknown, preview.CleanupIssue);
    }

    /// <summary>
    /// Checks in a fixed order: models and .mtl, .cube, images, registered video, then audio. An
    /// extension registered for both video and audio is therefore reported as video.
    /// </summary>
    private MissingMediaKind? InferFileKind(string path)
    {
        string extension = Path.GetExtension(path);
        if (s_modelExtensions.Contains(extension) || extension.Equals(".mtl", StringComparison.OrdinalIgnoreCase))
            return MissingMediaKind.Model;
        if (extension.Equals(".cube", StringComparison.OrdinalIgnoreCase))
            return MissingMediaKind.Cube;
        if (MediaFileMatcher.IsImage(path))
            return MissingMediaKind.Image;
        if (MediaFileMatcher.Matches(path, _decoders.FileExtensions.RegisteredVideo))
            return MissingMediaKind.Video;
        if (MediaFileMatcher.Matches(path, _decoders.FileExtensions.RegisteredAudio))
            return MissingMediaKind.Sound;
        return null;
    }

    /// <summary>
    /// Pairs one source use with the path it is relinked to during collection.
    /// </summary>
    internal sealed record Relink(ProjectAssetReferences.Use Use, string Destination);
    /// <summary>
    /// Plain sources folded into a model item appear in Sources under the model's key, not their
    /// own.
    /// </summary>
    internal sealed record Analysis(ProjectAssetPreview Preview, Dictionary<string, List<Relink>> Sources);
    internal sealed record AssetInfo(
        ProjectAssetItem Item, string Kind, bool IsInsideProject, Guid[] ElementIds);
    internal sealed record Inspection(AssetInfo[] External, AssetInfo[] Unused, AssetInfo[] Quarantined,
        AssetInfo[] ReferencedInsideProject, ProjectAssetIssue? CleanupIssue);
}

/*
 * Builds a survey of which local files a project still depends on, starting from the project and
 * walking every linked document it reaches. Each file source is recorded with its local files and
 * the documents it appears in. With includeElementIds, each source is also tagged with the IDs of
 * scene elements that use it. Files reachable from other open editors go into InUse, while values
 * kept by undo history go into RetainedByHistory. Protect runs on every visited value and can mark
 * the result Incomplete, as can any history operation whose replaced values cannot be collected.
 */
using Beutl.Editor.Operations;
using Beutl.IO;
using Beutl.Serialization;
using Beutl.Graphics3D.Models;
using Beutl.ProjectSystem;

namespace Beutl.Editor;

// The project tree is the topmost/GC root.
// A reference along that tree is followed only to traverse the tree. Scenes, references to others, and undo entries are held as opaque values and protected wherever they appear.
internal sealed class ProjectAssetReferences
{
    // This plan can only be trusted when every fallback value in every history entry could be followed.
    internal bool Incomplete { get; private set; }

    internal static ProjectAssetReferences Capture(
        Project project,
        IEnumerable<CoreObject> otherEditors,
        IEnumerable<ChangeOperation> history,
        CancellationToken token,
        bool includeElementIds = false)
    {
        var result = new ProjectAssetReferences();
        // Reference equality plus the set check ensures each linked document is queued only once,
        // so documents that link to each other in a cycle still end the loop.
        var documents = new HashSet<CoreObject>(ReferenceEqualityComparer.Instance) { project };
        var pending = new Queue<CoreObject>();
        pending.Enqueue(project);
        while (pending.TryDequeue(out var document))
        {
            CoreSerializer.Visit(document, visit =>
            {
                token.ThrowIfCancellationRequested();
                // A visited object with its own Uri and a parent is a separate linked document, so
                // it is queued to be walked on its own. The root has no parent and is still
                // walked, which makes each source belong to the document that holds it.
                if (visit.Value is CoreObject value && value.Uri is not null && visit.Parent is not null)
                {
                    if (documents.Add(value))
                        pending.Enqueue(value);
                    return CoreSerializationVisitAction.SkipValue;
                }
                result.Protect(visit.Value, result.InUse);
                if (visit.Value is IFileSource source)
                {
                    if (!result.Sources.TryGetValue(source, out var use))
                    {
                        // A source with no local paths is never added, so it is enumerated again
                        // on each later visit and never appears in Sources.
                        var files = FileSourceFiles.EnumerateLocalPaths(source).ToArray();
                        if (files.Length == 0) return CoreSerializationVisitAction.Continue;
                        result.Sources.Add(source, use = new(source, source.Uri, files));
                    }
                    // A source shared by two documents ends up with both in Documents.
                    use.Documents.Add(document);
                }
                return CoreSerializationVisitAction.Continue;
            });
        }

        // Only file URIs yield paths, and a local path reached through two documents is listed
        // once, compared case-sensitively.
        result.Documents = documents
            .Select(document => document.Uri)
            .OfType<Uri>()
            .Where(uri => uri.IsFile)
            .Select(uri => uri.LocalPath)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Element IDs let analysis notice that a drafted channel has been detached from its owning element.
        if (includeElementIds)
        {
            // Only the direct children of scenes in project.Items are scanned. Sources that
            // Capture did not record, such as those without local files, get no element IDs.
            foreach (var element in project.Items.OfType<Scene>().SelectMany(scene => scene.Children))
            {
                CoreSerializer.Visit(element, visit =>
                {
                    token.ThrowIfCancellationRequested();
                    if (visit.Value is IFileSource source &&
                        result.Sources.TryGetValue(source, out var use))
                        (use.ElementIds ??= []).Add(element.Id.Value);
                    return false;
                });
            }
        }

        // Assets referenced by other open editors are kept in use.
        CoreSerializer.Visit(otherEditors.ToArray(), visit =>
        {
            token.ThrowIfCancellationRequested();
            result.Protect(visit.Value, result.InUse);
            // Other editors' sources are tracked by reference, separate from the per-document
            // Sources map.
            if (visit.Value is IFileSource source) result.OtherEditorSources.Add(source);
            return false;
        });

        // Only these change operations keep the values they replaced; any other operation leaves the result incomplete.
        var historyValues = new List<object?>();
        foreach (var operation in history)
            switch (operation)
            {
                case IUpdatePropertyValueOperation value:
                    historyValues.Add(value.OldValue);
                    historyValues.Add(value.NewValue);
                    break;
                case ICollectionChangeOperation value:
                    historyValues.AddRange(value.Items);
                    break;
                case UpdateNodeMemberOperation value:
                    historyValues.Add(value.OldValue);
                    historyValues.Add(value.NewValue);
                    break;
                // A spline easing change keeps no file-bearing values, so it neither adds values
                // nor marks the result incomplete.
                case UpdateSplineEasingOperation:
                    break;
                default:
                    result.Incomplete = true;
                    break;
            }

        CoreSerializer.Visit(historyValues, visit =>
        {
            token.ThrowIfCancellationRequested();
            // History values are protected in their own set, but they can still make the whole
            // result incomplete.
            result.Protect(visit.Value, result.RetainedByHistory);
            return false;
        });
        return result;
    }

    /// <summary>
    /// Incomplete is only ever set to true here, never cleared. It is set for values whose file
    /// references may be hidden: fallbacks holding JSON, model sources with a Uri but no meshes,
    /// and objects with a suppressed storage source or an unresolved dropped value.
    /// </summary>
    private void Protect(object? value, HashSet<string> paths)
    {
        paths.UnionWith(FileSourceFiles.EnumerateReferencedPaths(value));
        if (value is IFallback { Json: not null } or ModelSource { HasUri: true, MeshCount: 0 } ||
            value is CoreObject obj &&
            (obj.SuppressedStorageSource != null || SceneRecovery.HoldsUnresolvedDroppedValue(obj)))
            Incomplete = true;
    }

    internal string[] Documents { get; private set; } = [];
    internal Dictionary<IFileSource, Use> Sources { get; } = new(ReferenceEqualityComparer.Instance);
    internal HashSet<IFileSource> OtherEditorSources { get; } = new(ReferenceEqualityComparer.Instance);
    internal HashSet<string> InUse { get; } = new(StringComparer.Ordinal);
    internal HashSet<string> RetainedByHistory { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Files holds the local paths found at first sight of Source, and Uri is that source's Uri at
    /// that time.
    /// </summary>
    internal sealed record Use(IFileSource Source, Uri? Uri, string[] Files)
    {
        internal HashSet<CoreObject> Documents { get; } = new(ReferenceEqualityComparer.Instance);
        internal HashSet<Guid>? ElementIds { get; set; }
    }
}

internal sealed class ProjectAssetPlanChangedException() : IOException
{
}

internal sealed class ProjectAssetDeleteCanceledException(int deletedCount, CancellationToken token) : OperationCanceledException(token)
{
    /// <summary>
    /// The number of files already deleted before cancellation.
    /// </summary>
    internal int DeletedCount { get; } = deletedCount;
}

internal sealed class ProjectAssetValidationException(string path, Exception inner)
    : IOException($"'{path}' could not be checked after copying.", inner)
{
    internal string Path { get; } = path;
}

/*
 * Tracks asset files staged under a project root, publishes each from its staging name to its
 * destination name, and checks that the directories reached by path are still the handles used
 * when staging. Publish and RequirePublishedParents both resolve a destination's parent directory
 * by relative path from a root handle and compare it with the staged parent handle, throwing
 * ProjectAssetPlanChangedException on mismatch. Cleanup removes leftover staging names and, unless
 * copies are preserved, published files and directories this collection created. Cleanup then
 * disposes the root handle, so it must come after every other call.
 */
using Microsoft.Extensions.Logging;

namespace Beutl.Editor;

internal sealed class ProjectAssetCollection(string root)
{
    private static readonly ILogger s_logger = Beutl.Logging.Log.CreateLogger<ProjectAssetCollection>();

    private readonly string _rootPath = root;
    private readonly ProjectAssetDirectory _root = ProjectAssetDirectory.OpenRoot(root);
    /// <summary>
    /// Keyed by the parent's display path joined with the child name, compared ordinally, so each
    /// directory along a staging path is opened and recorded only once.
    /// </summary>
    private readonly Dictionary<string, ProjectAssetDirectory> _stagingDirectories =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Entries are appended parent before child, which lets Cleanup walk the list backwards and
    /// handle children first.
    /// </summary>
    private readonly List<(
        ProjectAssetDirectory Parent,
        ProjectAssetDirectory Opened,
        string Name,
        bool Created)> _openedDirectories = [];
    private readonly List<StagedFile> _files = [];
    internal IReadOnlyList<StagedFile> Files => _files;

    /// <summary>
    /// Copies each file's source under a temporary name beside its destination, then publishes it
    /// under the destination name. On failure everything done so far is cleaned up.
    /// </summary>
    internal static ProjectAssetCollection CreateStaged(
        IEnumerable<ProjectAssetFile> files,
        ProjectAssetPaths paths,
        CancellationToken token)
    {
        var collection = new ProjectAssetCollection(paths.Root);
        try {
            foreach (ProjectAssetFile file in files) {
                token.ThrowIfCancellationRequested();
                ProjectAssetDirectory parent = collection.OpenStagingParent(file.Destination);
                string name = $".{Guid.NewGuid():N}.tmp";
                var staged = new StagedFile(file, parent, name);
                File.Copy(file.Path, Path.Combine(Path.GetDirectoryName(file.Destination)!, name));
                collection._files.Add(staged);
                collection.Publish(staged);
            }
            return collection;
        } catch {
            collection.Cleanup(preserveCopies: false);
            throw;
        }
    }

    internal void Publish(StagedFile staged)
    {
        // The returned handle may be the root itself, so only a separate handle is disposed below.
        ProjectAssetDirectory projectRoot =
            OpenVerifiedParent(_root, staged);
        try {
            // Cleanup deletes the staging name only while this flag is true.
            staged.HasStagingName =
                staged.Parent.PublishFile(
                    staged.Name,
                    projectRoot,
                    Path.GetFileName(staged.File.Destination));
            // Set only after PublishFile returns, so a failed publish never leads Cleanup to
            // delete the destination name.
            staged.Published = true;
        } finally {
            if (!ReferenceEquals(projectRoot, _root)) {
                projectRoot.Dispose();
            }
        }
    }

    internal void RequirePublishedParents(
        CancellationToken token)
    {
        using ProjectAssetDirectory actualRoot =
            ProjectAssetDirectory.OpenRoot(_rootPath);
        // The root path must still lead to the directory opened at construction before any parent
        // is checked against it.
        if (!actualRoot.IsSameDirectory(_root)) {
            throw new ProjectAssetPlanChangedException();
        }
        // Each distinct parent of a published file is checked once; files that were never
        // published are skipped.
        foreach (var staged in _files
            .Where(static file => file.Published)
            .DistinctBy(static file => file.Parent)) {
            token.ThrowIfCancellationRequested();

            ProjectAssetDirectory projectRoot =
                OpenVerifiedParent(actualRoot, staged);
            if (!ReferenceEquals(projectRoot, actualRoot)) {
                projectRoot.Dispose();
            }
        }
    }

    internal void Cleanup(bool preserveCopies)
    {
        try {
            foreach (StagedFile file in _files) {
                if (file.HasStagingName) {
                    TryDelete(file.Parent, file.Name, false);
                }
                if (!preserveCopies && file.Published) {
                    TryDelete(
                        file.Parent,
                        Path.GetFileName(file.File.Destination),
                        false);
                }
            }
        } finally {
            // Reverse order handles nested directories before their parents, so a created parent
            // is removed only after its created children.
            for (int i = _openedDirectories.Count - 1; i >= 0; i--) {
                (ProjectAssetDirectory parent,
                    ProjectAssetDirectory opened,
                    string name,
                    bool created) = _openedDirectories[i];
                // A created directory is deleted only if its name still resolves to the handle
                // that was opened, so a directory that replaced it is left alone.
                bool mayDeleteCreated = created
                    && !preserveCopies
                    && IsCurrentDirectory(parent, opened, name);
                opened.Dispose();
                if (mayDeleteCreated) {
                    TryDelete(parent, name, true);
                }
            }
            _root.Dispose();
        }
    }

    private string GetRelativePath(string path)
    {
        // Destinations outside the project root are rejected with an IOException.
        if (!ProjectAssetPaths.IsBelow(_rootPath, path)) {
            throw new IOException(
                $"The path is outside the project: '{path}'.");
        }
        return Path.GetRelativePath(_rootPath, path);
    }

    private ProjectAssetDirectory OpenVerifiedParent(
        ProjectAssetDirectory projectRoot,
        StagedFile staged)
    {
        // For root /p and destination /p/a/b.png the relative path is a/b.png and the parent is a;
        // a file directly in the root gives an empty parent.
        string relativeParent = Path.GetDirectoryName(
            GetRelativePath(staged.File.Destination))!;
        ProjectAssetDirectory actualParent =
            projectRoot.OpenExistingPath(
                relativeParent,
                throwIfNotExists: true);
        try {
            if (!actualParent.IsSameDirectory(staged.Parent)) {
                throw new ProjectAssetPlanChangedException();
            }
            return actualParent;
        } catch {
            if (!ReferenceEquals(actualParent, projectRoot)) {
                actualParent.Dispose();
            }
            throw;
        }
    }

    private ProjectAssetDirectory OpenStagingParent(string path)
    {
        // The last part is the file name, so the loop opens only directories: a/b/c.png opens a,
        // then b, and returns b.
        string[] parts = GetRelativePath(path)
            .Split(
                Path.DirectorySeparatorChar,
                StringSplitOptions.None);
        ProjectAssetDirectory current = _root;
        for (int i = 0; i < parts.Length - 1; i++) {
            string part = parts[i];
            string key = Path.Combine(current.DisplayPath, part);
            if (!_stagingDirectories.TryGetValue(key, out ProjectAssetDirectory? opened)) {
                // Missing directories are created here, and whether they were created decides
                // later deletion in Cleanup.
                opened = current.OpenDirectory(part, true, out bool created);
                _openedDirectories.Add((current, opened, part, created));
                _stagingDirectories.Add(key, opened);
            }
            current = opened;
        }
        return current;
    }

    private static void TryDelete(
        ProjectAssetDirectory parent,
        string name,
        bool directory)
    {
        // IO and access errors are logged and swallowed so cleanup continues with the remaining
        // entries.
        try {
            parent.Delete(name, directory);
        } catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException) {
            s_logger.LogWarning(
                ex,
                "Could not remove an uncommitted asset entry {Name} in {Directory}.",
                name,
                parent.DisplayPath);
        }
    }

    private static bool IsCurrentDirectory(
        ProjectAssetDirectory parent,
        ProjectAssetDirectory opened,
        string name)
    {
        // Any IO or access error counts as not current, which keeps the directory rather than risk
        // deleting the wrong one.
        try {
            using ProjectAssetDirectory actual = parent.OpenDirectory(
                name,
                createIfMissing: false,
                out _);
            return actual.IsSameDirectory(opened);
        } catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException) {
            return false;
        }
    }

    internal sealed class StagedFile(
        ProjectAssetFile file,
        ProjectAssetDirectory parent,
        string name)
    {
        internal ProjectAssetFile File { get; } = file;
        internal ProjectAssetDirectory Parent { get; } = parent;
        internal string Name { get; } = name;
        /// <summary>
        /// Starts true because a staged file exists under its staging name until publishing reports
        /// otherwise.
        /// </summary>
        internal bool HasStagingName { get; set; } = true;
        internal bool Published { get; set; }
    }
}

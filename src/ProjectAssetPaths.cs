/*
 * Builds the project's asset folders (root, resources and a per-project trash under .beutl) from
 * the canonical project file path, and judges whether a path may be written. A path may be written
 * only if it lies below the root and no existing part of it is a link. It also lists the project's
 * files lazily. That walk skips links, state folders, .git and temporary files, so callers can
 * gather assets without leaving the project tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Beutl.Editor.VersionControl;
using Beutl.ProjectSystem;

namespace Beutl.Editor;

internal sealed class ProjectAssetPaths
{
    private readonly Project _project;
    public ProjectAssetPaths(Project project)
    {
        _project = project;
        // Resolving the project file once makes Root and every folder built from it the base for
        // both the lexical and the canonical containment checks.
        ProjectFile = FilePathComparison.ResolveCanonicalPath(project.Uri.LocalPath);
    }

    internal string ProjectFile { get; }

    internal string Root => Path.GetDirectoryName(ProjectFile)!;
    internal string Resources => Path.Combine(Root, "resources");
    /// <summary>
    /// The trash is split by the project's Id, so each project keeps its own set aside files.
    /// </summary>
    internal string Trash => Path.Combine(Root, ".beutl", "asset-trash", _project.Id.Value.ToString("N"));

    internal bool IsInside(string path) => IsBelow(Root, path);

    internal bool IsWritable(string path)
    {
        // The lexical check rejects paths that leave Root through .., and the second one compares
        // the path after ResolveCanonicalPath, so a path that resolves outside Root also fails.
        if (!IsInside(path) || !FilePathComparison.IsSameOrDescendantCanonicalPath(
            Root, FilePathComparison.ResolveCanonicalPath(path)))
            return false;

        // A component that exists must be a real directory, not a link.
        string relative = Path.GetRelativePath(Root, path);
        string probe = Root;
        string[] parts = relative.Split(Path.DirectorySeparatorChar);
        for (int i = 0; i < parts.Length; i++)
        {
            probe = Path.Combine(probe, parts[i]);
            FileAttributes? attributes = GetAttributes(probe);
            // The first missing component ends the walk, because nothing below it exists yet; for
            // Root/resources/new/a.png with new absent, the loop stops at new and the path counts
            // as writable.
            if (attributes == null) break;
            if ((attributes.Value & FileAttributes.ReparsePoint) != 0) return false;
            // Only the last component may be a file; if resources exists as a file,
            // Root/resources/a.png fails here.
            if (i < parts.Length - 1 && (attributes.Value & FileAttributes.Directory) == 0) return false;
        }

        return true;
    }

    internal void RequireWritable(string path)
    {
        if (!IsWritable(path))
            throw new IOException($"The path is outside the project or passes through a link: {path}");
    }

    /// <summary>
    /// The directory is not below itself: for /p, the path /p/a gives a and true, /p gives . and
    /// false, /q gives ../q and false, and a rooted result means another drive.
    /// </summary>
    internal static bool IsBelow(string directory, string path)
    {
        string relative = Path.GetRelativePath(directory, path);

        if (relative is "." or "..")
            return false;

        if (Path.IsPathRooted(relative))
            return false;

        return !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    internal static FileAttributes? GetAttributes(string path)
    {
        try
        {
            // Only a missing file or folder maps to null; other failures, such as denied access,
            // propagate to the caller.
            return File.GetAttributes(path);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    internal static IEnumerable<string> EnumerateFiles(string directory, CancellationToken token)
    {
        // The walk is depth-first through a stack and lazy, so cancellation and IO errors surface
        // while the caller iterates; a missing start folder yields nothing.
        var pending = new Stack<string>();
        if (Directory.Exists(directory))
            pending.Push(directory);

        while (pending.TryPop(out string? current))
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(current))
            {
                token.ThrowIfCancellationRequested();
                FileAttributes? attributes = GetAttributes(entry);
                // Entries that vanished after listing are skipped, and so are links, so the walk
                // never leaves the tree through one.
                if (attributes == null || attributes.Value.HasFlag(FileAttributes.ReparsePoint))
                    continue;

                if (attributes.Value.HasFlag(FileAttributes.Directory))
                {
                    string name = Path.GetFileName(entry);
                    // State folders and .git are never entered, so none of their files are listed.
                    if (!ProjectPathRules.IsStateFolderName(name) &&
                        !name.Equals(".git", StringComparison.OrdinalIgnoreCase))
                        pending.Push(entry);
                    continue;
                }

                if (ProjectPathRules.IsTemporaryFile(entry))
                    continue;

                yield return entry;
            }
        }
    }
}

namespace Beutl;

/// <summary>Compares file paths as the file system sees them: full, with the links of existing parts resolved.</summary>
public static class FilePathComparison
{
    /// <summary>The full path with every link in its existing part followed; parts that do not exist yet are kept as written.</summary>
    public static string ResolveCanonicalPath(string path)
    {
        string full = Path.GetFullPath(path);
        string? parent = Path.GetDirectoryName(full);
        if (parent is null) return full;

        string resolved = Path.Combine(ResolveCanonicalPath(parent), Path.GetFileName(full));
        FileSystemInfo info = Directory.Exists(resolved) ? new DirectoryInfo(resolved) : new FileInfo(resolved);
        return info.Exists && info.LinkTarget is { } target
            ? ResolveCanonicalPath(Path.GetFullPath(target, Path.GetDirectoryName(resolved)!))
            : resolved;
    }

    public static bool IsSameOrDescendantCanonicalPath(string directory, string path)
    {
        string relative = Path.GetRelativePath(directory, path);
        return relative == "." || !(relative == ".." || Path.IsPathRooted(relative)
            || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal));
    }

    public static ResolutionContext CreateResolutionContext() => new();

    /// <summary>Resolves paths once each during one piece of work.</summary>
    public sealed class ResolutionContext
    {
        private readonly Dictionary<string, string> _resolved = new(StringComparer.Ordinal);

        public string ResolveCanonicalPath(string path)
            => _resolved.TryGetValue(path, out string? resolved) ? resolved : _resolved[path] = FilePathComparison.ResolveCanonicalPath(path);
    }
}

/*
 * A directory of the project tree as asset work opens it: reached from the project root by name,
 * never through a link, and known by its path relative to that root, which is what two handles are
 * compared by. Holding one keeps nothing open.
 */
namespace Beutl.Editor;

internal sealed class ProjectAssetDirectory : IDisposable
{
    private readonly string _root;
    private readonly string _path;

    private ProjectAssetDirectory(string root, string relativePath)
    {
        _root = root;
        DisplayPath = relativePath;
        _path = Path.Combine(root, relativePath);
        FileAttributes? attributes = ProjectAssetPaths.GetAttributes(_path);
        if (attributes is not { } found || (found & FileAttributes.Directory) == 0 || (found & FileAttributes.ReparsePoint) != 0)
            throw new IOException($"'{_path}' is not a directory of the project.");
    }

    /// <summary>The directory's path relative to the project root; empty for the root.</summary>
    public string DisplayPath { get; }

    public static ProjectAssetDirectory OpenRoot(string root) => new(Path.GetFullPath(root), "");

    public ProjectAssetDirectory OpenDirectory(string name, bool createIfMissing, out bool created)
    {
        string path = Path.Combine(_path, name);
        created = createIfMissing && ProjectAssetPaths.GetAttributes(path) is null;
        if (created) Directory.CreateDirectory(path);
        return new ProjectAssetDirectory(_root, Path.Combine(DisplayPath, name));
    }

    /// <summary>The directory at <paramref name="relativePath"/> below this one, this one itself for an empty path; a missing one throws <see cref="IOException"/>.</summary>
    public ProjectAssetDirectory OpenExistingPath(string relativePath, bool throwIfNotExists)
    {
        if (relativePath.Length == 0) return this;
        ProjectAssetDirectory current = this;
        foreach (string part in relativePath.Split(Path.DirectorySeparatorChar))
            current = current.OpenDirectory(part, createIfMissing: false, out _);
        return current;
    }

    public bool IsSameDirectory(ProjectAssetDirectory other)
        => string.Equals(_root, other._root, StringComparison.Ordinal) && string.Equals(DisplayPath, other.DisplayPath, StringComparison.Ordinal);

    /// <summary>
    /// Gives the file staged here as <paramref name="stagingName"/> its destination name, which must
    /// be free; returns whether the staging name still exists afterwards.
    /// </summary>
    public bool PublishFile(string stagingName, ProjectAssetDirectory projectRoot, string destinationName)
    {
        File.Move(Path.Combine(_path, stagingName), Path.Combine(_path, destinationName), overwrite: false);
        return false;
    }

    public void Delete(string name, bool directory)
    {
        string path = Path.Combine(_path, name);
        if (directory) Directory.Delete(path);
        else File.Delete(path);
    }

    public void Dispose()
    {
    }
}

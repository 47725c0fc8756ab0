/*
 * Looks up element files by path across an old and a new project snapshot. Find checks the
 * already-loaded new files, then the old ones, and otherwise reads raw bytes from the snapshots
 * and keeps the result in _unchanged. IsDeleted and Exists decide presence only by whether a
 * snapshot holds data for the path.
 */

namespace Beutl.Editor.VersionControl.Changes;

/// <summary>新旧のスナップショットから要素のファイルを引く。</summary>
internal sealed class ElementFileLookup(
    ProjectFileSnapshot oldSide,
    ProjectFileSnapshot newSide,
    IReadOnlyDictionary<string, ElementFile> oldFiles,
    IReadOnlyDictionary<string, ElementFile> newFiles)
{
    private ProjectFileSnapshot _oldSide = oldSide;

    private ProjectFileSnapshot _newSide = newSide;

    /// <summary>旧側で読み込み済みの要素。</summary>
    private IReadOnlyDictionary<string, ElementFile> _historicalFiles = oldFiles;

    /// <summary>新側で読み込み済みの要素。</summary>
    private IReadOnlyDictionary<string, ElementFile> _workingFiles = newFiles;

    private readonly Dictionary<string, ElementFile?> _unchanged = new(StringComparer.Ordinal);

    /// <summary>旧側にあり新側にない要素かを返す。</summary>
    public bool IsDeleted(string path)
    {
        return Holds(_oldSide, path) && !Holds(_newSide, path);
    }

    /// <summary>新側にあるか、旧側にもない要素かを返す。</summary>
    public bool Exists(string path)
    {
        // A path that neither snapshot holds counts as existing, since !Holds(old) is then true.
        return Holds(_newSide, path) || !Holds(_oldSide, path);
    }

    /// <summary>指定パスの要素を返す。読み込み済みでないものはスナップショットから読み込み、結果を保持する。</summary>
    public ElementFile? Find(string path)
    {
        // If both sides have loaded the path, the new-side file wins.
        if (_workingFiles.TryGetValue(path, out ElementFile? current) ||
            _historicalFiles.TryGetValue(path, out current))
        {
            return current;
        }

        if (!_unchanged.TryGetValue(path, out current))
        {
            byte[]? data = _newSide.Files.GetValueOrDefault(path) ??
                _oldSide.Files.GetValueOrDefault(path);
            // A null result is cached too, so a path with no data or an unreadable file is not
            // looked up or read again.
            _unchanged[path] = current = data is null ? null : ElementFile.TryRead(path, data);
        }

        return current;
    }

    /// <summary>
    /// A path mapped to null data counts as absent, the same as a missing key.
    /// </summary>
    private static bool Holds(ProjectFileSnapshot side, string path) => side.Files.GetValueOrDefault(path) is not null;
}

/*
 * Wraps a read-only dictionary from string keys to byte arrays, keeping the reference it was
 * given.
 */
namespace Beutl.Editor.VersionControl.Changes;

internal sealed class ProjectFileSnapshot
{
    public ProjectFileSnapshot(IReadOnlyDictionary<string, byte[]> files)
    {
        Files = files;
    }

    public IReadOnlyDictionary<string, byte[]> Files { get; }
}

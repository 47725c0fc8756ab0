/*
 * Event data reporting which kind of repository change occurred.
 */
namespace Beutl.Editor.VersionControl;

internal sealed class RepositoryChangedEventArgs(RepositoryChangeKind kind) : EventArgs
{
    public RepositoryChangeKind Kind { get; } = kind;
}

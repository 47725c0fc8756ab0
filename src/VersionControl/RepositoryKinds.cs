using Beutl.Editor.VersionControl.Changes;

namespace Beutl.Editor.VersionControl;

/// <summary>Whether a git command works on the local repository only or reaches a remote.</summary>
internal enum GitCommandExecutionKind
{
    Local,
    Network,
}

/// <summary>Which parts of a repository an outside change notification covers.</summary>
internal enum RepositoryChangeKind
{
    None,
    All,
}

/// <summary>A file of the working tree or index that differs from HEAD.</summary>
internal sealed record FileChange(string Path, FileChangeStatus Status);

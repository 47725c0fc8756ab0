/*
 * Plain records describing a branch, with current and remote flags, a named remote with its URL,
 * and a repository by its root folder.
 */
namespace Beutl.Editor.VersionControl;

internal sealed record BranchInfo(string Name, bool IsCurrent, bool IsRemote = false);

internal sealed record RemoteInfo(string Name, string Url);

internal sealed record RepositoryInfo(string Root);

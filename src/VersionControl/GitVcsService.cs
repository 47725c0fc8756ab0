/*
 * Plain records describing a branch, with current and remote flags, and a named remote with its
 * URL.
 */
namespace Beutl.Editor.VersionControl;

internal sealed record BranchInfo(string Name, bool IsCurrent, bool IsRemote = false);

internal sealed record RemoteInfo(string Name, string Url);

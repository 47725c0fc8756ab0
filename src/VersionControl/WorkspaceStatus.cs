/*
 * Immutable records describing a project folder's git state and the outcome of a commit attempt. A
 * WorkspaceStatus is built from its positional values, and the notification and head-commit values
 * are attached through init-only properties. If not set, ChangeKind starts at All and
 * NotificationSequence at 0. CommitResult is a closed hierarchy whose cases callers tell apart by
 * type.
 */
using System.Runtime;

namespace Beutl.Editor.VersionControl;

// 作業ツリーの状態。
/// <param name="Branch">
/// ブランチ名。デタッチド HEAD の場合は <c>detached: &lt;短縮コミット&gt;</c> 形式。非 git ディレクトリは <see cref="string.Empty"/>。
/// </param>
/// <param name="Ahead">リモートより先行しているコミット数（アップストリーム未設定なら 0）。</param>
/// <param name="Behind">リモートより遅れているコミット数（アップストリーム未設定なら 0）。</param>
/// <param name="Changes">作業ツリー / インデックスに差分のあるファイルの一覧。</param>
/// <param name="HasConflicts"><c>MERGE_HEAD</c> / <c>rebase-apply</c> 等が存在し、マージ競合の解決中であること。</param>
/// <param name="IsDetachedHead"><c>HEAD</c> が特定コミットを直接指していること（コミットを取るとどのブランチにも属さない孤児コミットになる）。</param>
internal sealed record WorkspaceStatus(
    string Branch,
    int Ahead,
    int Behind,
    System.Collections.Generic.IReadOnlyList<FileChange> Changes,
    bool HasConflicts,
    bool IsDetachedHead = false)
{
    /// <summary>
    /// Depends only on the change list, so a branch with no changed files is still clean when Ahead
    /// is 3 or HasConflicts is true.
    /// </summary>
    public bool IsClean => Changes.Count == 0;

    /// <summary>
    /// この時点で反映済みの外部変更通知の種別。アプリ内操作直後のポーリング更新では
    /// <see cref="RepositoryChangeKind.None"/>。
    /// </summary>
    public RepositoryChangeKind ChangeKind { get; init; } = RepositoryChangeKind.All;

    /// <summary>
    /// 反映済みの外部変更通知のシーケンス。<see cref="GitClient.GetWorkspaceStatus(long)"/> が
    /// 戻り値にセットし、次回ポーリングの引数として渡すことでサイレント通知を消費済みとして扱う。
    /// アプリ内操作直後のポーリング更新では 0。
    /// </summary>
    public long NotificationSequence { get; init; }

    /// <summary>
    /// ブランチの HEAD コミット（ステージ済み / ワークツリーに変更がなければ作業ツリーの内容と同じ）の
    /// 完全 SHA。無コミットリポジトリ・非 git ディレクトリでは <see cref="string.Empty"/>。
    /// 出所バッジなど「ブランチ上のコミット同士の比較」で使うキー。
    /// </summary>
    public string HeadCommit { get; init; }
}

// コミット試行の結果。
internal abstract record CommitResult
{
    /// <summary>
    /// Being private, this constructor can only be called from nested types, so NoChanges,
    /// Committed and SkippedNoIdentity are the only possible results.
    /// </summary>
    private CommitResult()
    {
    }

    /// <summary>コミットするステージ済みの変更がなかった場合。</summary>
    public sealed record NoChanges : CommitResult;

    /// <summary>コミットに成功した場合。<paramref name="Sha"/> は生成したコミットの完全ハッシュ。</summary>
    public sealed record Committed(string Sha) : CommitResult;

    /// <summary>ユーザー identity（user.name / user.email）が未設定でコミットをスキップした場合。</summary>
    public sealed record SkippedNoIdentity : CommitResult;
}

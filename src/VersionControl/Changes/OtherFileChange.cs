namespace Beutl.Editor.VersionControl.Changes;

/// <summary>要素以外のファイルの変化。</summary>
internal sealed record OtherFileChange(string Path, FileChangeStatus Status, bool IsText);

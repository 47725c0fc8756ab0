using Beutl.Media;

namespace Beutl.Editor.VersionControl.Changes;

/// <summary>プロジェクト内の一項目の変化。</summary>
/// <param name="Kind">項目の変化の種類。</param>
/// <param name="Title">項目の名前。</param>
/// <param name="Path">項目のパス。</param>
/// <param name="OldValue">変更前の値。</param>
/// <param name="NewValue">変更後の値。</param>
/// <param name="Time">変化のあった時刻。</param>
/// <param name="ObjectPath">対象オブジェクトまでのIDの並び。</param>
/// <param name="PropertyName">プロパティ名。</param>
/// <param name="KeyFrameId">キーフレームのID。</param>
/// <param name="MarkerId">マーカーのID。</param>
/// <param name="Count">変化の件数。</param>
internal sealed record ProjectChange(
    ProjectChangeKind Kind,
    string Title,
    string? Path,
    ProjectChangeValue? OldValue,
    ProjectChangeValue? NewValue,
    MediaTime? Time = null,
    IReadOnlyList<Guid>? ObjectPath = null,
    string PropertyName = "",
    Guid? KeyFrameId = null,
    Guid? MarkerId = null,
    int Count = 1)
{
    public IReadOnlyList<Guid> ObjectPath { get; init; } = ObjectPath ?? [];
}

/// <summary>変化の前後の値。</summary>
internal sealed record ProjectChangeValue(string Text, Color? Color = null, MediaTime? MediaTime = null);

using Beutl.Composition;
using Beutl.ProjectSystem;

namespace Beutl.Editor;

/// <summary>
/// The scene's layer switches at one moment: which layers are hidden and which play solo. For the audio
/// target a layer is hidden by its sound switch, for every other target by its picture switch.
/// </summary>
internal sealed class SceneLayerSnapshot
{
    private readonly HashSet<int> _hidden;
    private readonly HashSet<int> _solo;

    private SceneLayerSnapshot(HashSet<int> hidden, HashSet<int> solo) => (_hidden, _solo) = (hidden, solo);

    public static SceneLayerSnapshot Build(Scene scene, CompositionTarget target) => new(
        [.. scene.Layers.Where(layer => (target == CompositionTarget.LocalAudioEngine ? layer.IsAudioMuted : layer.IsVideoMuted).Value).Select(layer => layer.ZIndex.Value)],
        [.. scene.Layers.Where(layer => layer.IsSolo.Value).Select(layer => layer.ZIndex.Value)]);

    /// <summary>
    /// A hidden layer is never drawn. While some layer plays solo, the main output leaves out the others,
    /// except a layer drawn only as another's matte.
    /// </summary>
    public bool ShouldSkip(int zIndex, CompositionTarget target, bool matte)
        => _hidden.Contains(zIndex) || (target == CompositionTarget.Main && !matte && _solo.Count > 0 && !_solo.Contains(zIndex));
}

using Beutl.ProjectSystem;

namespace Beutl.Editor.Services;

/// <summary>Time measures of a scene.</summary>
internal static class SceneTimeRangeService
{
    /// <summary>The length of one frame at the scene's frame rate.</summary>
    public static MediaTime GetFrameDuration(Scene scene) => MediaTime.FromFrames(1, scene.GetFrameRate());
}

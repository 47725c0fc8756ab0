using Beutl.Media;

namespace Beutl.Editor.Services;

/// <summary>How much the picture changes at a scene time, from 0 (same) to 1 (nothing alike).</summary>
internal readonly record struct CutFrameScore(MediaTime Time, double Score);

/// <summary>The change scores along a clip, with the clip's range and the scene's frame rate.</summary>
internal sealed record CutDetectionResult(IReadOnlyList<CutFrameScore> Scores, TimeRange ClipRange, Rational SceneFrameRate);

/*
 * Checks that a clip has audio worth analysing for tempo, then fits a tempo and first-beat time
 * onto the timeline's beat grid. The beat time is folded into a single beat period before new grid
 * options are built, and the current subdivisions are carried over.
 */
using System;
using Beutl.Audio;
using Beutl.Audio.Composing;
using Beutl.Audio.Graph;
using Beutl.Media;
using Beutl.ProjectSystem;

namespace Beutl.Editor.Services;

internal readonly record struct BpmEstimate(
    double Bpm,
    double FirstBeatOffsetSeconds);

internal static class BpmEstimateService
{
    internal const double MaxAnalysisSeconds = 60;

    internal static bool CanAnalyze(Element element)
    {
        return SilenceWaveform.HasAnalyzableAudio(element);
    }

    internal static double MapOffsetSeconds(
        double sceneBeatSeconds,
        double beatLengthSeconds)
    {
        if (!double.IsFinite(sceneBeatSeconds)
            || !double.IsFinite(beatLengthSeconds)
            || beatLengthSeconds <= 0)
        {
            return 0;
        }

        // C# % keeps the dividend's sign, so negatives are shifted up one period: -0.1 % 0.5 gives
        // -0.1, which becomes 0.4.
        double modulo = sceneBeatSeconds % beatLengthSeconds;
        if (modulo < 0)
        {
            modulo += beatLengthSeconds;
        }

        // Adding the period to a tiny negative remainder can round to exactly one period (-1e-17 +
        // 0.5 == 0.5), which is folded back to 0.
        return modulo >= beatLengthSeconds ? 0 : modulo;
    }

    internal static BpmGridOptions ApplyTo(
        BpmGridOptions current,
        double bpm,
        double firstBeatOffsetSeconds)
    {
        return new BpmGridOptions(
            bpm,
            current.Subdivisions,
            MediaTime.FromSeconds(
                Math.Max(0, firstBeatOffsetSeconds)),
            true);
    }

}

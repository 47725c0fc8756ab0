using Beutl.Media;

namespace Beutl.Editor.Services;

/// <summary>The lowest and highest sample level of one slice of audio.</summary>
internal readonly record struct WaveformChunk(int Index, float Min, float Max);

/// <summary>Finds silent stretches in a row of equal waveform slices.</summary>
internal static class SilenceDetector
{
    /// <summary>
    /// Slices whose peak level stays at or below <paramref name="thresholdDb"/> are silent; runs of them
    /// lasting at least <paramref name="minimumDuration"/> are returned, shifted by <paramref name="offset"/>.
    /// The slices share <paramref name="duration"/> evenly.
    /// </summary>
    public static IEnumerable<TimeRange> Detect(
        IReadOnlyList<WaveformChunk> chunks,
        MediaTime duration,
        double thresholdDb,
        MediaTime minimumDuration,
        MediaTime offset)
    {
        double threshold = Math.Pow(10, thresholdDb / 20);
        MediaTime At(int index) => offset + new MediaTime((long)((Int128)duration.Flicks * index / Math.Max(1, chunks.Count)));
        int? start = null;
        for (int i = 0; i <= chunks.Count; i++)
        {
            bool silent = i < chunks.Count
                && Math.Max(Math.Abs(chunks[i].Min), Math.Abs(chunks[i].Max)) <= threshold;
            if (silent)
            {
                start ??= i;
            }
            else if (start is { } first)
            {
                start = null;
                if (At(i) - At(first) >= minimumDuration) yield return TimeRange.FromRange(At(first), At(i));
            }
        }
    }
}

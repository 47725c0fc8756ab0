/*
 * Holds rhythm analysis results as an immutable positional record with value-based equality and no
 * logic of its own.
 */
namespace Beutl.Editor.Services;

internal sealed record AudioRhythmAnalysis(
    int SampleRate,
    AudioRhythmWindow AnalyzedWindow,
    double EstimatedBpm,
    double Confidence,
    IReadOnlyList<double> BeatTimesSeconds,
    IReadOnlyList<double> StrongOnsetTimesSeconds);

/*
 * Records that describe one audio loudness analysis: the options choose a stretch of source audio
 * and the silence criteria, and the section and silence records share a half-open span in seconds.
 * Both of those spans count from the start of the analyzed range rather than from the source, so a
 * section and a silence can be compared directly.
 */
namespace Beutl.Editor.Services;

/// <summary>
/// A parsed section from a marker track, used as input for silence classification.
/// </summary>
/// <param name="Name">The section label (display name in the marker track).</param>
/// <param name="StartSeconds">Inclusive section start, measured from the start of the analyzed range.</param>
/// <param name="EndSeconds">Exclusive section end, measured from the start of the analyzed range.</param>
/// <param name="Id">A stable identifier for the marker, when available.</param>
internal sealed record AudioLoudnessSection(string Name, double StartSeconds, double EndSeconds, string? Id = null);

/// <summary>
/// A contiguous run of quiet audio.
/// </summary>
/// <param name="StartSeconds">Inclusive silence start, measured from the start of the analyzed range.</param>
/// <param name="EndSeconds">Exclusive silence end, measured from the start of the analyzed range.</param>
internal sealed record AudioSilence(double StartSeconds, double EndSeconds);

/// <summary>
/// Options for analyzing a range of a source's audio.
/// </summary>
/// <param name="StartSeconds">Range start, in source seconds.</param>
/// <param name="DurationSeconds">Range length, in seconds. <see langword="null"/> means "rest of source".</param>
/// <param name="SilenceThresholdDb">
/// Loudness threshold for silence, in dB.
/// </param>
/// <param name="SilenceMinDurationSeconds">
/// Minimum length for a quiet run to be reported as a <see cref="AudioSilence"/>.
/// </param>
/// <param name="Sections">
/// Optional sections of the analyzed range.
/// </param>
internal sealed record AudioLoudnessOptions
{
    /// <summary>
    /// Used when a caller leaves SilenceThresholdDb unset.
    /// </summary>
    public const double DefaultSilenceThresholdDb = -50.0;
    /// <summary>
    /// Used when a caller leaves SilenceMinDurationSeconds unset; half a second.
    /// </summary>
    public const double DefaultSilenceMinDurationSeconds = 0.5;

    /// <summary>
    /// Defaults to 0, so the range begins at the start of the source.
    /// </summary>
    public double StartSeconds { get; init; }
    public double? DurationSeconds { get; init; }
    public double SilenceThresholdDb { get; init; } = DefaultSilenceThresholdDb;
    public double SilenceMinDurationSeconds { get; init; } = DefaultSilenceMinDurationSeconds;
    /// <summary>
    /// Defaults to an empty collection rather than null, so a caller that gives no sections still
    /// leaves a list that can be iterated.
    /// </summary>
    public IReadOnlyList<AudioLoudnessSection> Sections { get; init; } = [];
}

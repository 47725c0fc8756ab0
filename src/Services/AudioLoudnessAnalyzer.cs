/*
 * Measures loudness either by decoding a file's audio track or by composing a scene's mix, feeding
 * the samples in blocks of at most one second into an AudioLoudnessMeasurement and returning what
 * its Finish call gives. The file path reads through a MediaReader on the calling thread. The
 * scene path builds, drives and disposes a SceneComposer only through the compose thread's
 * dispatcher. Before a scene is composed, the renderable sources in the measured range are
 * checked, and any missing file stops the run.
 *
 * Streams audio buffers through K-weighting and per-range accumulators to get loudness, peak,
 * clipping and silence figures for the whole mix and for named sections. AudioLoudnessMeasurement
 * owns the stream position. Each Append runs KWeightedEnergy once and passes the same per-sample
 * energy span to the overall accumulator and to each section that overlaps the buffer.
 * Accumulators collect 100 ms energy hops, 20 ms peak bins, true peaks and clip counts. Their
 * Finish turns these into gated loudness, maxima, range and silence. Buffers must arrive in stream
 * order, and Finish comes after the last Append.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;

using Beutl.Audio;
using Beutl.Engine;
using Beutl.Media.Decoding;
using Beutl.ProjectSystem;

namespace Beutl.Editor.Services;

internal sealed record AudioLoudnessMetrics(
	double? IntegratedLufs,
	double? MomentaryMaxLufs,
	double? ShortTermMaxLufs,
	double? LoudnessRangeLu,
	double? SamplePeakDbfs,
	double? TruePeakDbtp,
	long ClippedSamples,
	double? FirstClippedSeconds,
	IReadOnlyList<AudioSilence> SilentRanges);

internal sealed record AudioLoudnessSectionResult(
	string Name,
	string Id,
	double StartSeconds,
	double EndSeconds,
	AudioLoudnessMetrics Metrics);

internal sealed record AudioLoudnessAnalysis(
	int SampleRate,
	AudioChannelLayout ChannelLayout,
	double StartSeconds,
	double DurationSeconds,
	AudioLoudnessMetrics Overall,
	IReadOnlyList<AudioLoudnessSectionResult> Sections);

internal sealed class AudioLoudnessAnalyzer(DecoderRegistry decoders)
{
	private readonly DecoderRegistry _decoders = decoders;

	public AudioLoudnessAnalysis AnalyzeFile(
		string path,
		AudioLoudnessOptions options,
		CancellationToken cancellationToken)
	{
		using var reader = MediaReader.Open(
			path,
			new MediaOptions(MediaMode.AudioOnly),
			_decoders);
		if (!reader.HasAudio || reader.AudioInfo.SampleRate <= 0)
			throw new UnsupportedMediaException($"'{path}' has no readable audio.", path);

		int sampleRate = reader.AudioInfo.SampleRate;
		AudioChannelLayout layout = reader.AudioInfo.ChannelLayout;
		// A layout without speaker positions is replaced by the default layout for the same
		// channel count, so the measurement gets positioned channels.
		if (!layout.HasPositions)
			layout = AudioChannelLayout.GetDefault(layout.ChannelCount);
		AudioLoudnessMeasurement measurement = new(sampleRate, layout, options);
		var startSample = Math.Round(options.StartSeconds * sampleRate);
		// The end is capped at int.MaxValue because ReadAudio takes an int position, and with no
		// duration the loop runs until a short batch. For example, at 48000 Hz a start of 2 s and
		// a duration of 1.5 s give samples 96000 to 168000, read as blocks of 48000, 48000 and
		// 24000.
		var endSample = Math.Min(
			int.MaxValue,
			options.DurationSeconds is { } duration
				? startSample + Math.Round(duration * sampleRate)
				: int.MaxValue);

		var position = startSample;
		while (position < endSample)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var count = (int)Math.Min(sampleRate, endSample - position);
			if (!reader.ReadAudio((int)position, count, out var batch))
			{
				throw new UnsupportedMediaException(
					$"The audio of '{path}' could not be decoded from {TimeSpan.FromSeconds(position / sampleRate):hh\\:mm\\:ss} on.",
					path);
			}

			using (batch)
			{
				measurement.Append(batch, batch.SampleCount);
				// A batch shorter than requested marks the end of the audio, so reading stops
				// there.
				if (batch.SampleCount < count)
					break;
			}

			position += count;
		}

		return measurement.Finish();
	}

	public async Task<AudioLoudnessAnalysis> AnalyzeSceneAsync(
		Scene scene,
		Media.FontManager fonts,
		int sampleRate,
		AudioLoudnessOptions options,
		CancellationToken cancellationToken)
	{
		MediaTime sceneEnd = scene.Start.Value + scene.Duration.Value;
		MediaTime start = scene.Start.Value + MediaTime.FromSeconds(options.StartSeconds);
		double readableSeconds = (sceneEnd - start).ToSeconds();
		// The length is cut to what remains of the scene. A 10 s scene measured from 4 s with no
		// duration gives 6 s, or 288000 samples at 48000 Hz.
		long sampleCount = (long)Math.Round(
			Math.Min(options.DurationSeconds ?? readableSeconds, readableSeconds) * sampleRate);
		AudioLoudnessMeasurement measurement = new(
			sampleRate,
			scene.GetChannelLayout(),
			options);
		if (sampleCount <= 0)
			return measurement.Finish();

		// Build and dispose the composer on the compose thread.
		SceneComposer composer = await Audio.Composing.ComposeThread.Dispatcher.InvokeAsync(() =>
		{
			ThrowIfSourcesMissing(
				scene,
				new Media.TimeRange(start, MediaTime.FromSamples(sampleCount, sampleRate)));
			return Models.ExportRendererFactory.CreateComposer(
			scene,
			fonts,
			_decoders,
			sampleRate);
		}, cancellationToken: cancellationToken).ConfigureAwait(false);
		Exception? failure = null;
		try
		{
			for (long i = 0; i < sampleCount; i += sampleRate)
			{
				var range = new Media.TimeRange(
				start + MediaTime.FromSamples(i, sampleRate),
				MediaTime.FromSeconds(1));
				using var buffer = await Audio.Composing.ComposeThread.Dispatcher.InvokeAsync(
					() => composer.ComposePlayback(range, sceneEnd)
						?? throw new InvalidOperationException(
							"The scene's audio could not be composed."),
					cancellationToken: cancellationToken).ConfigureAwait(false);
				// Only part of the last composed block may be used, so that no more than
				// sampleCount samples are measured in total.
				measurement.Append(buffer, (int)Math.Min(buffer.SampleCount, sampleCount - i));
			}
		}
		catch (Exception ex)
		{
			// The exception is held so that the composer is disposed on the compose thread before
			// the exception is rethrown with its original stack trace.
			failure = ex;
		}

		await Audio.Composing.ComposeThread.Dispatcher.InvokeAsync(composer.Dispose)
			.ConfigureAwait(false);
		if (failure is not null)
			ExceptionDispatchInfo.Capture(failure).Throw();
		return measurement.Finish();
	}

	private static void ThrowIfSourcesMissing(Scene scene, Media.TimeRange range)
	{
		IReadOnlyList<string> missing = ExportSourceValidator.GetMissingPaths(
			ExportSourceValidator.CollectRenderableSources(
				scene,
				range,
				includeAudio: true,
				requireSourceLocation: true));
		if (missing.Count > 0)
		{
			throw new FileNotFoundException(
				"Missing source files required to measure the mix: " + string.Join(", ", missing),
				missing[0]);
		}
	}
}

/// <summary>
/// Positions here are sample frames counted from options.StartSeconds, not from the timeline
/// origin.
/// </summary>
internal sealed class AudioLoudnessMeasurement
{
    private readonly int _sampleRate;
    private readonly AudioChannelLayout _layout;
    private readonly AudioLoudnessOptions _options;
    private readonly KWeightedEnergy _energy;
    private readonly AudioLoudnessAccumulator _overall;
    private readonly SectionRange[]? _sections;
    /// <summary>
    /// Frames appended so far; section bounds are compared against it to find where a section falls
    /// inside the current buffer.
    /// </summary>
    private long _position;

    public AudioLoudnessMeasurement(
        int sampleRate,
        AudioChannelLayout layout,
        AudioLoudnessOptions options)
    {
        _sampleRate = sampleRate;
        _layout = layout;
        _options = options;
        _energy = new(sampleRate, layout);
        _overall = new(sampleRate, layout.ChannelCount);
        // Each section gets its own accumulator, so its gating and peaks ignore audio outside its
        // range.
        _sections = options.Sections?.Select(section => new SectionRange(
                section,
                ToPosition(section.StartSeconds),
                ToPosition(section.EndSeconds),
                new(sampleRate, layout.ChannelCount)))
            .ToArray();
    }

    public void Append(AudioBuffer samples, int count)
    {
        var energy = _energy.Measure(samples, count);
        _overall.Append(samples, energy, 0, count);
        foreach (var section in _sections ?? [])
        {
            // Maps the section range into this buffer's offsets. With _position 48000, count 1024
            // and a section spanning 48500 to 49000, start is 500 and end is 1000, so 500 frames
            // are appended from offset 500.
            var start = (int)Math.Clamp(section.Start - _position, 0, count);
            var end = (int)Math.Clamp(section.End - _position, 0, count);
            if (start < end)
            {
                section.Accumulator.Append(samples, energy, start, end - start);
            }
        }

        // Advanced only after the sections are handled, because their offsets above are relative
        // to this buffer's first frame.
        _position += count;
    }

    public AudioLoudnessAnalysis Finish()
    {
        // The overall accumulator counts from frame zero, so its clip and silence times are based
        // on StartSeconds.
        var overall = _overall.Finish(_options.StartSeconds, _options);
        return new(
            _sampleRate,
            _layout,
            _options.StartSeconds,
            (double)_position / _sampleRate,
            overall,
            _sections?
                .Where(section => section.Start < Math.Min(section.End, _position))
                .Select(section => new AudioLoudnessSectionResult(
                    section.Source.Name,
                    section.Source.Id,
                    ToSeconds(section.Start),
                    ToSeconds(Math.Min(section.End, _position)),
                    section.Accumulator.Finish(ToSeconds(section.Start), _options)))
                .ToArray());
    }

    /// <summary>
    /// Times before StartSeconds clamp to frame 0. With StartSeconds 2 and 48000 Hz, 2.5 s becomes
    /// frame 24000.
    /// </summary>
    private long ToPosition(double seconds)
    {
        return (long)Math.Max(0, Math.Round((seconds - _options.StartSeconds) * _sampleRate));
    }

    private double ToSeconds(long position)
    {
        return _options.StartSeconds + (double)position / _sampleRate;
    }

    private sealed record SectionRange(
        AudioLoudnessSection Source,
        long Start,
        long End,
        AudioLoudnessAccumulator Accumulator);
}

/// <summary>
/// Produces, for each frame, the channel-weighted sum of squared K-weighted samples.
/// </summary>
internal sealed class KWeightedEnergy
{
    private readonly Channel[] _channels;
    private double[] _filtered = [];
    private double[] _energy = [];

    public KWeightedEnergy(int sampleRate, AudioChannelLayout layout)
    {
        // Channels with weight zero or below are dropped here, so they are neither filtered nor
        // counted.
        _channels = Enumerable.Range(0, layout.ChannelCount)
            .Select(index => new Channel(
                index,
                LoudnessChannelWeights.GetWeight(layout, index),
                new(),
                new()))
            .Where(channel => channel.Weight > 0)
            .ToArray();
        // Each channel keeps its own filter pair, and that state carries across Measure calls so
        // the filtering stays continuous between buffers.
        foreach (var channel in _channels)
        {
            KWeighting.ConfigurePair(sampleRate, channel.Pre, channel.Rlb);
        }
    }

    public ReadOnlySpan<double> Measure(AudioBuffer samples, int count)
    {
        // The buffers only grow. The returned span aliases _energy, so callers must use it before
        // the next Measure call.
        if (_energy.Length < count)
        {
            _filtered = new double[count];
            _energy = new double[count];
        }

        var filtered = _filtered.AsSpan(0, count);
        var energy = _energy.AsSpan(0, count);
        energy.Clear();
        foreach (var channel in _channels)
        {
            var data = samples.GetChannelData(channel.Index)[..count];
            for (var i = 0; i < filtered.Length; i++)
            {
                // NaN and infinite samples become 0 so they cannot corrupt the filter state for
                // later buffers.
                filtered[i] = float.IsFinite(data[i]) ? data[i] : 0;
            }

            channel.Pre.Process(filtered, filtered);
            channel.Rlb.Process(filtered, filtered);
            for (var i = 0; i < filtered.Length; i++)
            {
                energy[i] += channel.Weight * filtered[i] * filtered[i];
            }
        }

        return energy;
    }

    private readonly record struct Channel(int Index, double Weight, Biquad Pre, Biquad Rlb);
}

/// <summary>
/// Collects one range of audio. Loudness comes from fixed hops of summed energy, sample peak and
/// silence come from fixed-size peak bins, and clips are counted per channel sample.
/// </summary>
internal sealed class AudioLoudnessAccumulator
{
    internal const float ClipThreshold = 0.999f;
    private const double AbsoluteGateLufs = -70;
    private const int HopsPerSecond = 10;
    private const int MomentaryHops = 4;
    private const int ShortTermHops = 30;
    private const int BinsPerSecond = 50;

    private readonly int _sampleRate;
    private readonly TruePeakDetector.Accumulator[] _truePeaks;
    private readonly int _binSize;
    private readonly List<(double Energy, int Samples)> _hops = [];
    private readonly List<float> _binPeaks = [];
    private long _position;
    private double _hopEnergy;
    private int _hopSamples;
    private float _binPeak;
    private int _binSamples;
    private long _clippedSamples;
    /// <summary>
    /// Sentinel value; it is only read when at least one clip was counted.
    /// </summary>
    private long _firstClipped = long.MaxValue;

    public AudioLoudnessAccumulator(int sampleRate, int channels)
    {
        _sampleRate = sampleRate;
        // At 48000 Hz a bin is 960 frames. The Math.Max keeps bins at one frame or more for rates
        // below 50 Hz.
        _binSize = Math.Max(1, sampleRate / BinsPerSecond);
        _truePeaks = Enumerable.Range(0, channels).Select(_ => new TruePeakDetector.Accumulator()).ToArray();
    }

    public void Append(AudioBuffer samples, ReadOnlySpan<double> energy, int offset, int count)
    {
        for (var i = 0; i < _truePeaks.Length; i++)
        {
            // Channels are read by index up to the count given at construction, so every buffer
            // needs at least that many channels.
            _truePeaks[i].Append(samples.GetChannelData(i).Slice(offset, count));
        }

        AppendLevels(samples, offset, count);
        AppendEnergy(energy.Slice(offset, count));
        _position += count;
    }

    public AudioLoudnessMetrics Finish(double startSeconds, AudioLoudnessOptions options)
    {
        // Flushes the partial last bin so the final audio still counts toward peak and silence. A
        // partial last hop is never added, so it does not affect loudness.
        if (_binSamples > 0)
        {
            FinishBin();
        }

        // Momentary blocks span 4 hops and short-term blocks span 30, and both advance one hop at
        // a time.
        var momentary = MeasureBlocks(MomentaryHops);
        var shortTerm = MeasureBlocks(ShortTermHops);
        // Integrated loudness is the mean of the momentary blocks that pass the absolute gate and
        // a relative gate 10 LU below their mean. It is null when no block passes.
        var gated = Gate(momentary, -10);
        // An empty bin list gives a sample peak of 0, and therefore null. The first clip's frame
        // offset is converted to seconds from startSeconds.
        return new(
            gated.Length == 0 ? null : ToLufs(gated.Average()),
            MaxLufs(momentary),
            MaxLufs(shortTerm),
            MeasureRange(shortTerm),
            ToDecibels(_binPeaks.Where(float.IsFinite).DefaultIfEmpty().Max()),
            ToDecibels(_truePeaks.Max(peak => peak.Peak)),
            _clippedSamples,
            _clippedSamples <= 0 ? null : startSeconds + (double)_firstClipped / _sampleRate,
            FindSilence(startSeconds, options));
    }

    private void AppendLevels(AudioBuffer samples, int offset, int count)
    {
        var index = 0;
        while (index < count)
        {
            // Fills at most the rest of the current bin. With a 960-frame bin already holding 900
            // frames, a 1024-frame append splits into spans of 60, then 960, then 4.
            var span = Math.Min(count - index, _binSize - _binSamples);
            var peak = _binPeak;
            for (var channel = 0; channel < samples.ChannelCount; channel++)
            {
                var data = samples.GetChannelData(channel).Slice(offset + index, span);
                for (var i = 0; i < data.Length; i++)
                {
                    var value = MathF.Abs(data[i]);
                    peak = MathF.Max(peak, value);
                    // Each channel sample at or above the threshold counts once, so a clip on both
                    // stereo channels adds 2, while the time recorded is the frame.
                    if (value >= ClipThreshold)
                    {
                        _clippedSamples++;
                        _firstClipped = Math.Min(_firstClipped, _position + index + i);
                    }
                }
            }

            _binPeak = peak;
            _binSamples += span;
            index += span;
            if (_binSamples == _binSize)
            {
                FinishBin();
            }
        }
    }

    private void FinishBin()
    {
        _binPeaks.Add(_binPeak);
        _binPeak = 0;
        _binSamples = 0;
    }

    private void AppendEnergy(ReadOnlySpan<double> energy)
    {
        while (!energy.IsEmpty)
        {
            long hopIndex = _hops.Count;
            // Hop lengths come from integer division so that ten hops add up to exactly one
            // second. At 44101 Hz, hops 0 to 8 get 4410 frames and hop 9 gets 4411.
            var expected = (int)((hopIndex + 1L) * _sampleRate / HopsPerSecond - hopIndex * _sampleRate / HopsPerSecond);
            var count = Math.Min(energy.Length, expected - _hopSamples);
            foreach (var value in energy.Slice(0, count))
            {
                _hopEnergy += value;
            }

            _hopSamples += count;
            energy = energy.Slice(count);
            if (_hopSamples == expected)
            {
                _hops.Add((_hopEnergy, _hopSamples));
                _hopEnergy = 0;
                _hopSamples = 0;
            }
        }
    }

    private double[] MeasureBlocks(int hopsPerBlock)
    {
        // Each block is a sliding window of consecutive hops. With fewer hops than a block needs,
        // the array is empty.
        var blocks = new double[Math.Max(0, _hops.Count - hopsPerBlock + 1)];
        for (var start = 0; start < blocks.Length; start++)
        {
            var energy = 0.0;
            var samples = 0L;
            for (var i = start; i < start + hopsPerBlock; i++)
            {
                energy += _hops[i].Energy;
                samples += _hops[i].Samples;
            }

            // Mean energy per frame across the window, which ToLufs then converts.
            blocks[start] = energy / samples;
        }

        return blocks;
    }

    private static double[] Gate(double[] blocks, double relativeGateLu)
    {
        // Drops blocks at or below -70 LUFS. The relative threshold is the survivors' mean energy
        // scaled by 10^(relativeGateLu/10), which is 0.1 for -10 LU.
        var absolute = blocks.Where(block => ToLufs(block) > AbsoluteGateLufs).ToArray();
        if (absolute.Length == 0)
        {
            return [];
        }

        var threshold = absolute.Average() * Math.Pow(10, relativeGateLu / 10);
        return absolute.Where(block => block > threshold).ToArray();
    }

    private static double? MeasureRange(double[] shortTerm)
    {
        var gated = Gate(shortTerm, -20);

        double Percentile(double fraction)
        {
            // Picks by rounded index into the sorted array. With 21 blocks, 0.95 selects index 19
            // and 0.10 selects index 2.
            return gated[(int)Math.Round((gated.Length - 1) * fraction, MidpointRounding.AwayFromZero)];
        }

        if (gated.Length == 0)
        {
            return null;
        }

        Array.Sort(gated);
        // Loudness range is the spread between the high and low percentiles of short-term blocks
        // that pass a -20 LU relative gate.
        return ToLufs(Percentile(0.95)) - ToLufs(Percentile(0.10));
    }

    private AudioSilence[] FindSilence(double startSeconds, AudioLoudnessOptions options)
    {
        // Each bin becomes a symmetric chunk of plus and minus its peak for the silence detector.
        WaveformChunk[] chunks = _binPeaks
            .Select((peak, index) => new WaveformChunk(index, -peak, peak))
            .ToArray();
        // Covers every bin at full bin size, which can exceed the real audio length when the last
        // bin was partial.
        var chunkDuration = MediaTime.FromSamples((long)chunks.Length * _binSize, _sampleRate);
        var duration = (double)_position / _sampleRate;
        var minimumDuration = MediaTime.FromSeconds(options.SilenceMinDurationSeconds);
        // Detected ranges are cut to the real duration, and any that shrink below the minimum
        // length are then dropped.
        return SilenceDetector.Detect(
                chunks,
                chunkDuration,
                options.SilenceThresholdDb,
                minimumDuration,
                MediaTime.Zero)
            .Select(range => (Start: range.Start.ToSeconds(), End: Math.Min(range.End.ToSeconds(), duration)))
            .Where(range => range.End - range.Start >= options.SilenceMinDurationSeconds)
            .Select(range => new AudioSilence(startSeconds + range.Start, startSeconds + range.End))
            .ToArray();
    }

    private static double? MaxLufs(double[] blocks)
    {
        // An empty array yields 0, which gives null rather than a log of zero.
        var value = blocks.DefaultIfEmpty().Max();
        return value > 0 ? ToLufs(value) : null;
    }

    private static double ToLufs(double energy)
    {
        // Applies the fixed -0.691 offset of the loudness scale to the mean weighted energy.
        return -0.691 + 10 * Math.Log10(energy);
    }

    private static double? ToDecibels(float peak)
    {
        // Zero and non-finite peaks give null instead of negative infinity.
        return peak > 0 && float.IsFinite(peak) ? 20 * Math.Log10(peak) : null;
    }
}

/// <summary>
/// A window given as a start and a length, both in seconds.
/// </summary>
internal sealed record AudioRhythmWindow(double StartSeconds, double DurationSeconds);

/*
 * Measures loudness either by decoding a file's audio track or by composing a scene's mix, feeding
 * the samples in blocks of at most one second into an AudioLoudnessMeasurement and returning what
 * its Finish call gives. The file path reads through a MediaReader on the calling thread. The
 * scene path builds, drives and disposes a SceneComposer only through the compose thread's
 * dispatcher. Before a scene is composed, the renderable sources in the measured range are
 * checked, and any missing file stops the run.
 */
using System.Runtime.ExceptionServices;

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
	Beutl.Audio.AudioChannelLayout ChannelLayout,
	double StartSeconds,
	double DurationSeconds,
	AudioLoudnessMetrics Overall,
	IReadOnlyList<AudioLoudnessSectionResult> Sections);

internal sealed class AudioLoudnessAnalyzer(DecoderRegistry decoders)
{
	private readonly DecoderRegistry decoders = decoders;

	public AudioLoudnessAnalysis AnalyzeFile(
		string path,
		AudioLoudnessOptions options,
		CancellationToken cancellationToken)
	{
		using var reader = MediaReader.Open(
			path,
			new MediaOptions(MediaMode.AudioOnly),
			decoders);
		if (!reader.HasAudio || reader.AudioInfo.SampleRate <= 0)
			throw new UnsupportedMediaException($"'{path}' has no readable audio.", path);

		int sampleRate = reader.AudioInfo.SampleRate;
		Audio.AudioChannelLayout layout = reader.AudioInfo.ChannelLayout;
		// A layout without speaker positions is replaced by the default layout for the same
		// channel count, so the measurement gets positioned channels.
		if (!layout.HasPositions)
			layout = Audio.AudioChannelLayout.GetDefault(layout.ChannelCount);
		AudioLoudnessMeasurement measurement = new(sampleRate, layout, options);
		var sectionStart = Math.Round(options.StartSeconds * (double)sampleRate);
		// The end is capped at int.MaxValue because ReadAudio takes an int position, and with no
		// duration the loop runs until a short batch. For example, at 48000 Hz a start of 2 s and
		// a duration of 1.5 s give samples 96000 to 168000, read as blocks of 48000, 48000 and
		// 24000.
		var sectionEnd = Math.Min(
			int.MaxValue,
			options.DurationSeconds is { } duration
				? sectionStart + Math.Round(duration * (double)sampleRate)
				: int.MaxValue);

		var position = sectionStart;
		while (position < sectionEnd)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var count = (int)Math.Min(sampleRate, sectionEnd - position);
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
			decoders,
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
				includeAudio: false,
				requireSourceLocation: true));
		if (missing.Count > 0)
		{
			throw new FileNotFoundException(
				"Missing source files required to measure the mix: " + string.Join(", ", missing),
				missing[0]);
		}
	}
}

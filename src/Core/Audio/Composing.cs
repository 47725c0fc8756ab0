using Beutl.Audio.Composing;
using Beutl.Media;
using Beutl.Media.Decoding;
using Beutl.ProjectSystem;
using Beutl.Threading;

namespace Beutl.Audio.Composing
{
    /// <summary>The thread that composes audio.</summary>
    public static class ComposeThread
    {
        public static Dispatcher Dispatcher { get; } = new("Compose");
    }

    /// <summary>
    /// A stretch of a decoded file placed on the timeline: the file's audio from <see cref="SourceStart"/>
    /// plays during <see cref="Placement"/>, <see cref="Speed"/> times as fast.
    /// </summary>
    public sealed record AudioSegment(MediaReader Reader, MediaTime SourceStart, TimeRange Placement, double Speed)
    {
        /// <summary>This segment cut to <paramref name="bounds"/>, or null when nothing of it lies inside.</summary>
        public AudioSegment? Clip(TimeRange bounds)
        {
            TimeRange placement = Placement.Intersect(bounds);
            return placement.IsEmpty ? null : this with
            {
                SourceStart = SourceStart + Scale(placement.Start - Placement.Start, Speed),
                Placement = placement
            };
        }

        internal static MediaTime Scale(MediaTime time, double factor) => new((long)Math.Round(time.Flicks * factor));
    }

    /// <summary>Mixes audio segments into buffers at one sample rate and channel layout.</summary>
    public sealed class Composer : IDisposable
    {
        public int SampleRate { get; init; } = 44100;

        public AudioChannelLayout ChannelLayout { get; init; } = AudioChannelLayout.GetDefault(2);

        /// <summary>
        /// The sum of the segments over <paramref name="window"/>, resampled linearly to <see cref="SampleRate"/>;
        /// a file with fewer channels repeats its channels. A failed read is reported to the
        /// <see cref="AudioReadScope"/> and leaves that segment silent.
        /// </summary>
        public AudioBuffer? Compose(TimeRange window, IEnumerable<AudioSegment> segments)
        {
            var output = new AudioBuffer(SampleRate, ChannelLayout.ChannelCount,
                checked((int)window.Duration.ToSamples(SampleRate, MidpointRounding.ToZero)));
            foreach (AudioSegment segment in segments.Select(segment => segment.Clip(window)).OfType<AudioSegment>())
            {
                int rate = segment.Reader.AudioInfo.SampleRate;
                double step = segment.Speed * rate / SampleRate;
                int offset = (int)(segment.Placement.Start - window.Start).ToSamples(SampleRate);
                int count = Math.Min(output.SampleCount - offset, (int)segment.Placement.Duration.ToSamples(SampleRate));
                long first = segment.SourceStart.ToSamples(rate);
                if (count <= 0) continue;
                if (!segment.Reader.ReadAudio(checked((int)first), (int)Math.Ceiling(count * step) + 2, out AudioBuffer input))
                {
                    AudioReadScope.ReportFailure();
                    continue;
                }

                using (input)
                {
                    for (int channel = 0; channel < output.ChannelCount && input.SampleCount > 0; channel++)
                    {
                        Span<float> from = input.GetChannelData(channel % input.ChannelCount);
                        Span<float> to = output.GetChannelData(channel).Slice(offset, count);
                        for (int i = 0; i < to.Length; i++)
                        {
                            double position = i * step;
                            int index = (int)position;
                            if (index >= from.Length) break;
                            float next = index + 1 < from.Length ? from[index + 1] : from[index];
                            to[i] += (float)(from[index] + (next - from[index]) * (position - index));
                        }
                    }
                }
            }

            return output;
        }

        public void Dispose()
        {
        }
    }
}

namespace Beutl.Audio.Graph
{
    public static class AudioProcessContext
    {
        public static MediaTime GetDurationForSampleCount(int sampleCount, int sampleRate) => MediaTime.FromSamples(sampleCount, sampleRate);
    }
}

namespace Beutl.Audio
{
    /// <summary>Notes, on this thread while it lives, whether any audio could not be read.</summary>
    public sealed class AudioReadScope : IDisposable
    {
        [ThreadStatic]
        private static AudioReadScope? t_current;
        private readonly AudioReadScope? _outer;

        public AudioReadScope()
        {
            _outer = t_current;
            t_current = this;
        }

        public bool HasFailures { get; private set; }

        public static void ReportFailure()
        {
            if (t_current is { } scope) scope.HasFailures = true;
        }

        public void Dispose() => t_current = _outer;
    }

    /// <summary>Composes a whole scene's mix: every enabled element on a layer whose sound is on.</summary>
    public sealed class SceneComposer(Scene scene, SceneRenderServices services, int sampleRate) : IDisposable
    {
        private readonly SceneCompositor _compositor = new(scene, services);
        private readonly Composer _composer = new() { SampleRate = sampleRate, ChannelLayout = scene.GetChannelLayout() };

        /// <summary>The mix over <paramref name="range"/>, silent from <paramref name="sceneEnd"/> on.</summary>
        public AudioBuffer? ComposePlayback(TimeRange range, MediaTime sceneEnd)
        {
            TimeRange bounds = TimeRange.FromRange(range.Start, sceneEnd > range.Start ? sceneEnd : range.Start);
            return _composer.Compose(range, _compositor.EvaluateSceneAudio(scene, range)
                .Select(segment => segment.Clip(bounds)).OfType<AudioSegment>());
        }

        public void Dispose()
        {
            _composer.Dispose();
            _compositor.Dispose();
        }
    }
}

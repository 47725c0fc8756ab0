using Beutl.Audio;
using Beutl.Audio.Composing;
using Beutl.Composition;
using Beutl.Engine;
using Beutl.Graphics;
using Beutl.IO;
using Beutl.Media;
using Beutl.Media.Decoding;
using Beutl.Media.Source;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Beutl.ProjectSystem
{
    /// <summary>What rendering a scene needs from the editor: fonts and the media decoders.</summary>
    public sealed record SceneRenderServices(FontManager Fonts, DecoderRegistry? Decoders);

    /// <summary>
    /// Evaluates a scene's objects at times for rendering. It opens each sound file once, through the
    /// services' decoders, and closes them when disposed.
    /// </summary>
    public sealed class SceneCompositor(Scene scene, SceneRenderServices services) : IDisposable
    {
        private readonly Dictionary<string, MediaReader?> _readers = new(StringComparer.Ordinal);

        public Scene Scene { get; } = scene;

        /// <summary>Whether the original files are read rather than proxies.</summary>
        public bool ForceOriginalSource { get; init; }

        /// <summary>
        /// The drawables shown at <paramref name="time"/>: the enabled drawables of the enabled, visible
        /// elements covering it on layers that are not hidden, lowest layer first.
        /// </summary>
        public CompositionFrame EvaluateGraphics(MediaTime time, Rational? frameRate = null)
            => new(Scene.FrameSize.Value, time, [.. Scene.Children
                .Where(element => element.IsEnabled.Value && element.IsVisibleInOutput.Value && element.CoversGraphicsTime(time)
                    && !IsLayerSwitchedOff(Scene, element, layer => layer.IsVideoMuted))
                .OrderBy(element => element.ZIndex.Value)
                .SelectMany(element => element.Objects.OfType<Drawable>().Where(drawable => drawable.IsEnabled.Value))
                .Select(drawable => new Drawable.Resource(drawable, time))]);

        /// <summary>The sound of every enabled element of <paramref name="target"/> on a layer whose sound is on.</summary>
        public IReadOnlyList<AudioSegment> EvaluateSceneAudio(Scene target, TimeRange window)
            => [.. target.Children
                .Where(element => element.IsEnabled.Value && element.Range.Intersects(window)
                    && !IsLayerSwitchedOff(target, element, layer => layer.IsAudioMuted))
                .SelectMany(element => EvaluateElementAudio(element, window))];

        /// <summary>Whether the layer the element is on has <paramref name="flag"/> set.</summary>
        private static bool IsLayerSwitchedOff(Scene scene, Element element, Func<TimelineLayer, IProperty<bool>> flag)
            => scene.Layers.FirstOrDefault(layer => layer.ZIndex.Value == element.ZIndex.Value) is { } layer && flag(layer).Value;

        /// <summary>The sound the element's enabled objects make, placed on the timeline.</summary>
        public IReadOnlyList<AudioSegment> EvaluateElementAudio(Element element, TimeRange window)
        {
            var segments = new List<AudioSegment>();
            Collect(element.Objects, element.Range, new EvaluationContext(window.Start), segments, [Scene]);
            return segments;
        }

        private void Collect(IEnumerable<EngineObject> objects, TimeRange range, EvaluationContext context, List<AudioSegment> into, HashSet<Scene> path)
        {
            foreach (EngineObject obj in objects.Where(obj => obj.IsEnabled.Value))
            {
                switch (obj)
                {
                    case SourceSound { } sound when sound.Source.Evaluate(context) is { HasUri: true } source:
                        if (Open(source) is { } reader)
                            into.Add(new(reader, sound.OffsetPosition.Value, range, sound.Speed.Evaluate(context) / 100));
                        break;
                    case SoundGroup group:
                        Collect(group.Children, range, context, into, path);
                        break;
                    case SceneSound sceneSound when sceneSound.ReferencedScene.Evaluate(context) is { } referenced && path.Add(referenced):
                        // The referenced scene's time at the element's start is its start plus the offset.
                        double speed = sceneSound.Speed.Evaluate(context) / 100;
                        MediaTime origin = referenced.Start.Value + sceneSound.OffsetPosition.Value;
                        foreach (Element child in referenced.Children.Where(child => child.IsEnabled.Value))
                        {
                            var inner = new List<AudioSegment>();
                            Collect(child.Objects, child.Range, context, inner, path);
                            into.AddRange(inner
                                .Select(segment => (segment with
                                {
                                    Placement = new(range.Start + AudioSegment.Scale(segment.Placement.Start - origin, 1 / speed),
                                        AudioSegment.Scale(segment.Placement.Duration, 1 / speed)),
                                    Speed = segment.Speed * speed
                                }).Clip(range))
                                .OfType<AudioSegment>());
                        }

                        path.Remove(referenced);
                        break;
                }
            }
        }

        private MediaReader? Open(MediaSource source)
        {
            string path = source.Uri.LocalPath;
            if (!_readers.TryGetValue(path, out MediaReader? reader))
            {
                try
                {
                    reader = services.Decoders is { } decoders ? MediaReader.Open(path, new MediaOptions(MediaMode.AudioOnly), decoders) : null;
                }
                catch (UnsupportedMediaException)
                {
                    reader = null;
                }

                _readers[path] = reader = reader is { HasAudio: true } ? reader : null;
            }

            if (reader is null) AudioReadScope.ReportFailure();
            return reader;
        }

        public void Dispose()
        {
            foreach (MediaReader? reader in _readers.Values) reader?.Dispose();
            _readers.Clear();
        }
    }

    /// <summary>Checks, before an export, that the files a stretch of a scene needs are there.</summary>
    public static class ExportSourceValidator
    {
        /// <summary>
        /// The file sources of the enabled elements in <paramref name="range"/>; sound files only with
        /// <paramref name="includeAudio"/>, and only sources that name a file with <paramref name="requireSourceLocation"/>.
        /// </summary>
        public static IReadOnlyList<IFileSource> CollectRenderableSources(Scene scene, TimeRange range, bool includeAudio, bool requireSourceLocation)
        {
            var sources = new List<IFileSource>();
            foreach (Element element in scene.Children.Where(element => element.IsEnabled.Value && element.Range.Intersects(range)))
            {
                CoreSerializer.Visit(element, visit =>
                {
                    if (visit.Value is IFileSource source && (includeAudio || source is not SoundSource)
                        && (!requireSourceLocation || source is not MediaSource { HasUri: false }))
                    {
                        sources.Add(source);
                    }

                    return false;
                });
            }

            return sources;
        }

        /// <summary>The local files among the sources that do not exist, each once.</summary>
        public static IReadOnlyList<string> GetMissingPaths(IEnumerable<IFileSource> sources)
            => [.. sources.SelectMany(FileSourceFiles.EnumerateLocalPaths).Distinct(StringComparer.Ordinal).Where(path => !File.Exists(path))];
    }
}

namespace Beutl.Models
{
    /// <summary>Builds what an export renders and mixes with.</summary>
    public static class ExportRendererFactory
    {
        public static SceneComposer CreateComposer(Scene scene, FontManager fonts, DecoderRegistry decoders, int sampleRate)
            => new(scene, new SceneRenderServices(fonts, decoders), sampleRate);
    }
}

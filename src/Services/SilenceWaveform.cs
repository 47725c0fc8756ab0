/*
 * Computes the lowest and highest sample level of each fixed-length slice of one element's audio
 * and streams them as an async sequence. GetChunksAsync first walks the scene and every scene it
 * references. The walk records each object's time range and z-index and decides whether the graph
 * may be copied. With a usable copy, it renders on the compose thread; otherwise the compositor is
 * built, driven and disposed through the owner's scheduler or the invokeOnOwner callback. Audio is
 * composed in batches that each span roughly one second of samples, and the batch is then split
 * into slices.
 */
using System.Runtime.CompilerServices;
using Beutl.Audio;
using Beutl.Audio.Composing;
using Beutl.Audio.Graph;
using Beutl.Engine;
using Beutl.Media;
using Beutl.Media.Decoding;
using Beutl.Media.Source;
using Beutl.ProjectSystem;
using Beutl.Serialization;
using Beutl.Threading;
using System.Text.Json;

namespace Beutl.Editor.Services;

internal static class SilenceWaveform
{
    /// <summary>
    /// True when the element has positive length and at least one object supplies sound, directly
    /// or through nested groups.
    /// </summary>
    internal static bool HasAnalyzableAudio(Element element)
        => element.Length.Value > MediaTime.Zero
            && element.Objects.Any(HasAudioSource);

    /// <summary>
    /// Only enabled objects count. A source or referenced scene set by an expression counts even
    /// while its current value is null.
    /// </summary>
    private static bool HasAudioSource(EngineObject obj)
        => obj.IsEnabled.Value && obj switch
        {
            Audio.SourceSound sound => sound.Source.Value is not null || sound.Source.HasExpression,
            ProjectSystem.SceneSound sceneSound => sceneSound.ReferencedScene.Value is not null
                || sceneSound.ReferencedScene.HasExpression,
            Audio.SoundGroup group => group.Children.Any(HasAudioSource),
            _ => false
        };

    internal static int GetChunkCount(MediaTime duration)
        => Math.Max(1, checked((int)Math.Ceiling(duration.ToSeconds() / 0.02)));

    public static async IAsyncEnumerable<WaveformChunk> GetChunksAsync(
        FontManager fonts,
        Scene scene,
        Element element,
        int chunkCount,
        [EnumeratorCancellation] CancellationToken cancellationToken = default,
        Action<Scene>? observeScene = null,
        DecoderRegistry? decoders = null,
        Action<Action>? invokeOnOwner = null,
        TimeRange? analysisRange = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(chunkCount);
        // Captured when the iterator body first runs, on the first MoveNextAsync. It is the route
        // to the owner when invokeOnOwner is null.
        TaskScheduler owner = SynchronizationContext.Current is null
            ? TaskScheduler.Current
            : TaskScheduler.FromCurrentSynchronizationContext();

        TimeRange range = analysisRange is { } requestedRange
            ? element.Range.Intersect(requestedRange)
            : element.Range;
        int sampleRate = scene.GetSampleRate();
        AudioChannelLayout layout = scene.GetChannelLayout();
        if (range.Duration <= MediaTime.Zero)
            yield break;
        // Truncated, so a trailing partial sample is dropped.
        long totalSamples = range.Duration.ToSamples(sampleRate, MidpointRounding.ToZero);
        // Each slice needs at least one sample, so too few samples yields nothing rather than
        // empty slices.
        if (totalSamples < chunkCount)
            yield break;

        // Stays true only if no object has an expression, no scene lies inside itself, no media
        // source lacks a URI and no IFallback appears.
        bool canCopy = true;
        Dictionary<Guid, (TimeRange TimeRange, int ZIndex)> timing = [];
        HashSet<Scene> inspected = [];
        Queue<Scene> pending = [];
        pending.Enqueue(scene);
        // Breadth-first over every reachable scene; inspected stops a scene referenced twice, or
        // in a cycle, from being walked again.
        while (pending.TryDequeue(out Scene? next))
        {
            if (inspected.Contains(next))
                continue;

            CoreSerializer.Visit(next, visit =>
            {
                if (visit.Value is EngineObject obj)
                {
                    // Keyed by Id so the values can be put back onto the matching objects of a
                    // rebuilt copy.
                    timing[obj.Id.Value] = (obj.TimeRange.Value, obj.ZIndex.Value);
                    if (obj.Properties.OfType<IExpressionProperty>().Any(static p => p.HasExpression))
                        canCopy = false;
                }

                if (visit.Value is Scene referencedScene)
                {
                    observeScene?.Invoke(referencedScene);
                    if (inspected.Add(referencedScene))
                    {
                        foreach (Scene target in SceneSnapshot.EnumerateReferenceTargets(referencedScene).OfType<Scene>())
                        {
                            if (!inspected.Contains(target))
                                pending.Enqueue(target);
                        }
                    }

                    // A scene found among its own ancestors forms a reference cycle, which rules
                    // out copying.
                    for (CoreSerializationVisit? ancestor = visit.Parent; ancestor is not null; ancestor = ancestor.Parent)
                    {
                        if (ancestor.Value == referencedScene)
                            canCopy = false;
                    }
                }

                if (visit.Value is MediaSource { HasUri: false } or IFallback)
                    canCopy = false;
                return false;
            });
        }

        SceneSnapshot.SceneCapture? capture = null;
        if (canCopy)
        {
            try
            {
                // Known serialization failures leave capture null, which falls back to rendering
                // the live scene through the owner.
                capture = SceneSnapshot.Capture(scene);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
            {
            }
        }

        bool releaseOwnerSceneGraph = false;
        if (capture is not null)
        {
            Guid elementId = element.Id.Value;
            Scene? copy = await Task.Run(() =>
            {
                try
                {
                    Scene candidate = SceneSnapshot.Materialize(capture);
                    if (CoreSerializer.Visit(candidate, visit =>
                    {
                        if (visit.Value is EngineObject obj
                            && timing.TryGetValue(obj.Id.Value, out (TimeRange TimeRange, int ZIndex) original))
                        {
                            // Gives each copied object the time range and z-index recorded from
                            // the live object with the same Id.
                            obj.TimeRange.Value = original.TimeRange;
                            obj.ZIndex.Value = original.ZIndex;
                        }

                        // An IFallback anywhere in the copy makes Visit return true, and the copy
                        // is discarded.
                        return visit.Value is IFallback;
                    }))
                    {
                        return null;
                    }

                    return candidate;
                }
                catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
                {
                    return null;
                }
            }, cancellationToken).ConfigureAwait(false);
            if (copy is not null)
            {
                scene = copy;
                // Single throws unless exactly one direct child of the copy carries the element's
                // Id.
                element = copy.Children.Single(e => e.Id.Value == elementId);
                releaseOwnerSceneGraph = true;
            }
        }

        using var composer = new Composer { SampleRate = sampleRate, ChannelLayout = layout };

        SceneRenderServices services = new(fonts, decoders);
        // A compositor over the live scene is created on the owner, as is every later call that
        // touches it.
        SceneCompositor compositor = releaseOwnerSceneGraph
            ? new SceneCompositor(scene, services) { ForceOriginalSource = true }
            : await InvokeOnOwnerAsync(() => new SceneCompositor(scene, services) { ForceOriginalSource = true }, cancellationToken).ConfigureAwait(false);
        try
        {
            // Slices per second of audio, clamped to 1..chunkCount. With 48000 Hz, 96000 samples
            // and 100 slices: 48000*100/96000 = 50 slices per batch, so two batches.
            int batchSize = Math.Max(1, (int)Math.Min(chunkCount, (long)sampleRate * chunkCount / totalSamples));

            for (int batchStart = 0; batchStart < chunkCount; batchStart += batchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int chunkStart = batchStart;
                int chunkEnd = Math.Min(chunkCount, batchStart + batchSize);
                // The window spans this batch's slices exactly, so slice offsets below are
                // relative to firstSample.
                long firstSample = ChunkSampleIndex(chunkStart);
                int windowSampleCount = checked((int)(ChunkSampleIndex(chunkEnd) - firstSample));
                TimeRange window = new(
                    range.Start + MediaTime.FromSamples(firstSample, sampleRate),
                    AudioProcessContext.GetDurationForSampleCount(windowSampleCount, sampleRate));

                // The copy is composed on the compose thread at high priority; the live scene only
                // on the owner.
                Task<AudioBuffer?> readTask = releaseOwnerSceneGraph
                    ? ComposeThread.Dispatcher.InvokeAsync(Compose, DispatchPriority.High, cancellationToken)
                    : InvokeOnOwnerAsync(Compose, cancellationToken);

                AudioBuffer? Compose()
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    using AudioReadScope read = new();
                    AudioBuffer? buffer = composer.Compose(
                        window,
                        compositor.EvaluateElementAudio(element, window));
                    // On a read failure or cancellation, the buffer is released first.
                    // Cancellation then surfaces as OperationCanceledException, and any other
                    // failure as InvalidDataException.
                    if (read.HasFailures || cancellationToken.IsCancellationRequested)
                    {
                        buffer?.Dispose();
                        cancellationToken.ThrowIfCancellationRequested();
                        throw new InvalidDataException("Audio could not be read.");
                    }

                    return buffer;
                }

                using AudioBuffer? buffer = await readTask.ConfigureAwait(false);

                // Results are gathered before any yield because a Span over the buffer cannot stay
                // live across a yield in an async iterator.
                var batch = new WaveformChunk[chunkEnd - chunkStart];
                for (int i = chunkStart; i < chunkEnd; i++)
                {
                    int firstInChunk = checked((int)(ChunkSampleIndex(i) - firstSample));
                    int firstOutsideChunk = checked((int)(ChunkSampleIndex(i + 1) - firstSample));
                    float min = float.PositiveInfinity;
                    float max = float.NegativeInfinity;

                    // A missing buffer, or one too short for this slice, leaves min at +infinity
                    // and max at -infinity.
                    if (buffer is not null && buffer.SampleCount >= firstOutsideChunk)
                    {
                        // Levels are merged across all channels, so one min and one max stand for
                        // the whole slice.
                        for (int channel = 0; channel < buffer.ChannelCount; channel++)
                        {
                            Span<float> data = buffer.GetChannelData(channel);
                            for (int src = firstInChunk; src < firstOutsideChunk; src++)
                            {
                                min = Math.Min(min, data[src]);
                                max = Math.Max(max, data[src]);
                            }
                        }
                    }

                    batch[i - chunkStart] = new WaveformChunk(i, min, max);
                }

                foreach (WaveformChunk result in batch)
                {
                    yield return result;
                }
            }
        }
        finally
        {
            if (releaseOwnerSceneGraph)
            {
                compositor.Dispose();
            }
            else
            {
                // Records whether the disposing callback actually ran on the owner.
                bool entered = false;
                try
                {
                    // CancellationToken.None, so disposal is still scheduled after the caller has
                    // cancelled.
                    await InvokeOnOwnerAsync(() =>
                    {
                        entered = true;
                        compositor.Dispose();
                        return true;
                    }, CancellationToken.None).ConfigureAwait(false);
                }
                finally
                {
                    // If invokeOnOwner never ran the callback, the compositor is disposed on the
                    // current thread instead of being left alive.
                    if (invokeOnOwner is not null && !entered)
                        compositor.Dispose();
                }
            }
        }

        Task<T> InvokeOnOwnerAsync<T>(Func<T> action, CancellationToken token)
        {
            // Without invokeOnOwner, the action runs as a task on the scheduler captured at start,
            // with DenyChildAttach.
            if (invokeOnOwner is null)
                return Task.Factory.StartNew(
                    action,
                    token,
                    TaskCreationOptions.DenyChildAttach,
                    owner);

            return Task.Run(() =>
            {
                T result = default!;
                // result is read once invokeOnOwner returns, so the callback must have run by
                // then. A cancelled token throws from inside that callback.
                invokeOnOwner(() =>
                {
                    token.ThrowIfCancellationRequested();
                    result = action();
                });
                return result;
            }, token);
        }

        // Floor of i*total/count, in Int128 so the product cannot overflow. For 10 samples and 3
        // slices the boundaries are 0, 3, 6, 10, and index chunkCount lands exactly on
        // totalSamples.
        long ChunkSampleIndex(int chunkIndex)
            => (long)((Int128)chunkIndex * totalSamples / chunkCount);
    }
}

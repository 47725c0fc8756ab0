/*
 * Cuts timeline elements at silent ranges and, depending on the mode, removes the pieces inside
 * those ranges and shifts later clips left to close the gaps. Plan turns element-local ranges into
 * frame-aligned scene ranges. Apply and ApplyBatch pass them to ApplyCore, which resolves the link
 * group, splits at each range edge, removes covered pieces, repairs link groups and ripples.
 * PrepareAsync runs the same batch on a detached copy of the affected layers on the thread pool.
 * The PreparedSplit it returns writes the result back with Publish. MatchesSceneSettings reports
 * whether the live scene's rates and speaker layout still equal those the copy was built with.
 */
using System.Collections.Immutable;
using Beutl.Audio;
using Beutl.Configuration;
using Beutl.Engine;
using Beutl.Graphics;
using Beutl.Language;
using Beutl.Media;
using Beutl.Media.Decoding;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Beutl.Editor.Services;

/// <summary>
/// Holds no mutable state of its own. The history manager is used only by Apply, and configuration
/// supplies the auto-adjust-duration flag passed to splitting and duration extension.
/// </summary>
internal sealed class SilenceSplitService(
    HistoryManager history,
    EditorConfig configuration,
    DecoderRegistry decoders,
    IPreviewPlayer? player = null)
{
    /// <summary>
    /// Returns null when no request resolves to an unlocked element in a scene with a Uri. It also
    /// returns null when any affected element is a subclass of Element, or holds anything but plain
    /// SourceSound or SourceVideo objects without a speed expression. Everything after the copy is
    /// built runs on the thread pool; progress starts at 0 and then follows ApplyBatch.
    /// </summary>
    internal async Task<PreparedSplit?> PrepareAsync(
        Scene scene,
        IReadOnlyList<SilenceSplitRequest> requests,
        SilenceSplitMode mode,
        bool includeLinked,
        CancellationToken cancellationToken,
        IProgress<int>? progress = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var originals = new HashSet<Element>();
        var valid = new List<SilenceSplitRequest>(requests.Count);
        foreach (var request in requests)
        {
            if (TryResolveTargets(
                scene,
                request.Element,
                request.Ranges,
                includeLinked,
                out _,
                out _,
                out var targets))
            {
                valid.Add(request);
                originals.UnionWith(targets);
            }
        }

        if (valid.Count == 0)
        {
            return null;
        }

        if (!originals.All(e => e.GetType() == typeof(Element)
            && e.Objects.All(o =>
                (o.GetType() == typeof(SourceSound) || o.GetType() == typeof(SourceVideo))
                && o is not ITimeMappedSource
                {
                    Speed: IExpressionProperty<float> { HasExpression: true }
                })))
        {
            return null;
        }

        // The copy takes the live scene's frame rate, sample rate and speaker layout, so the batch
        // runs against the same settings that MatchesSceneSettings later compares.
        var snapshot = new Scene
        {
            Uri = scene.Uri,
            Start = { Value = scene.Start.Value },
            Duration = { Value = scene.Duration.Value },
            FrameRate = { Value = scene.GetFrameRate() },
            SampleRate = { Value = scene.GetSampleRate() },
            ChannelLayout = { Value = scene.GetSpeakerLayout() }
        };
        foreach (var layer in scene.Layers)
        {
            var copy = new TimelineLayer();
            CoreSerializer.PopulateFromJsonObject(copy, CoreSerializer.SerializeToJsonObject(layer));
            snapshot.Layers.Add(copy);
        }

        var copies = new Dictionary<Element, Element>();
        // Only elements on layers touched by the targets are copied. Targets are copied fully
        // through undo/redo serialization; every other element on those layers becomes a bare
        // element with just id, start, length and layer, which is what the ripple code reads from
        // them.
        var layers = originals.Select(e => e.ZIndex.Value).ToHashSet();
        foreach (var element in scene.Children.Where(e => layers.Contains(e.ZIndex.Value)))
        {
            var copy = new Element();
            if (originals.Contains(element))
            {
                var options = new CoreSerializerOptions
                {
                    Mode = CoreSerializationMode.UndoRedo,
                    EmbedsCopy = true
                };
                CoreSerializer.PopulateFromJsonObject(copy, CoreSerializer.SerializeToJsonObject(element, options));
            }
            else
            {
                copy.Id.Value = element.Id.Value;
                copy.Start.Value = element.Start.Value;
                copy.Length.Value = element.Length.Value;
                copy.ZIndex.Value = element.ZIndex.Value;
            }

            // Lock state is taken from the live scene so lock checks and ripple barriers in the
            // batch see the same locked elements.
            copy.IsLocked.Value = scene.IsElementLocked(element);
            copies.Add(element, copy);
        }

        snapshot.Children.AddRange(copies.Values);
        snapshot.Groups.AddRange(scene.Groups);
        // Maps each copy back to the caller's request, so Applied reports the original requests
        // rather than the copied ones.
        var requestsByCopy = valid.ToDictionary(request => copies[request.Element]);
        var copiedRequests = valid.Select(request =>
            new SilenceSplitRequest(copies[request.Element], request.Ranges.ToArray())).ToArray();

        progress?.Report(0);
        return await Task.Run(() =>
        {
            var applied = ApplyBatch(snapshot, copiedRequests, mode, includeLinked, cancellationToken, progress);
            // Elements in Children after the batch that are not among the initial copies are the
            // new split pieces. They are trimmed from the end of the copy's Children by that count
            // and kept as pending, to be added to the live scene by Publish.
            var initial = copies.Values.ToHashSet();
            var pending = snapshot.Children.Where(e => !initial.Contains(e)).ToArray();
            snapshot.Children.RemoveRange(snapshot.Children.Count - pending.Length, pending.Length);
            return new PreparedSplit(
                snapshot,
                copies,
                originals,
                pending,
                applied.Select(request => requestsByCopy[request.Element]).ToArray());
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds the result computed on the copy. _retained is the set of copies still present after
    /// the batch, so a target whose copy is absent was deleted there.
    /// </summary>
    internal sealed class PreparedSplit(
        Scene snapshot,
        Dictionary<Element, Element> copies,
        HashSet<Element> originals,
        Element[] pending,
        SilenceSplitRequest[] applied)
    {
        private readonly HashSet<Element> _retained = snapshot.Children.ToHashSet();
        public IReadOnlyList<SilenceSplitRequest> Applied { get; } = applied;

        public bool MatchesSceneSettings(Scene scene)
        {
            return snapshot.FrameRate.Value == scene.GetFrameRate()
                && snapshot.SampleRate.Value == scene.GetSampleRate()
                && snapshot.ChannelLayout.Value == scene.GetSpeakerLayout();
        }

        /// <summary>
        /// Removes targets whose copies were deleted. Each surviving source takes its copy's Start,
        /// which may have been rippled. Targets also take the trimmed Length and lose an exit
        /// transition their copy no longer has. Link groups, new pieces and scene duration are then
        /// taken over from the copy.
        /// </summary>
        public void Publish(Scene scene)
        {
            foreach (var element in originals)
            {
                if (!_retained.Contains(copies[element]))
                {
                    scene.RemoveChild(element);
                }
            }

            foreach (var (source, copy) in copies)
            {
                if (_retained.Contains(copy))
                {
                    source.Start.Value = copy.Start.Value;
                    if (originals.Contains(source))
                    {
                        source.Length.Value = copy.Length.Value;
                        if (copy.ExitTransition.Value is null)
                        {
                            source.ExitTransition.Value = null;
                        }
                    }
                }
            }

            scene.Groups.Replace(snapshot.Groups);
            scene.Children.AddRange(pending);
            scene.Duration.Value = snapshot.Duration.Value;
        }
    }

    /// <summary>
    /// Converts element-local ranges to scene time and aligns them to frames. A range is dropped
    /// when it is too short or when a cut would leave less than a frame on either side. Ranges that
    /// overlap or touch are merged.
    /// </summary>
    public static IReadOnlyList<TimeRange> Plan(
        Scene scene,
        Element element,
        IReadOnlyList<TimeRange> localRanges)
    {
        var ranges = new List<TimeRange>();
        var frameRate = scene.GetFrameRate();
        var minimum = SceneTimeRangeService.GetFrameDuration(scene);
        foreach (var range in localRanges.OrderBy(r => r.Start))
        {
            var start = element.Start.Value + range.Start;
            var end = element.Start.Value + range.End;
            // Start rounds up and end rounds down to a frame, so rounding only shrinks a range: at
            // 30 fps a scene end of 12.02 s becomes 12.0 s. Edges at or past the element bounds
            // snap to those bounds instead.
            start = start <= element.Start.Value ? element.Start.Value : start.RoundToFrame(frameRate, MidpointRounding.ToPositiveInfinity);
            end = end >= element.Range.End ? element.Range.End : end.RoundToFrame(frameRate, MidpointRounding.ToNegativeInfinity);
            // Only a cut strictly inside the element needs LeavesAFrameOnEachSide; an edge snapped
            // to the element bound cuts nothing.
            if (end - start < minimum
                || start > element.Start.Value && !ElementStructureService.LeavesAFrameOnEachSide(scene, element, start)
                || end < element.Range.End && !ElementStructureService.LeavesAFrameOnEachSide(scene, element, end))
            {
                continue;
            }

            // Ranges arrive sorted by start, so only the last kept range can overlap: 1–3 s then
            // 2–4 s becomes 1–4 s, and 3–5 s touching 1–3 s merges too because of <=.
            if (ranges.Count > 0
                && start <= ranges[^1].End)
            {
                ranges[^1] = TimeRange.FromRange(ranges[^1].Start, end > ranges[^1].End ? end : ranges[^1].End);
                continue;
            }

            ranges.Add(TimeRange.FromRange(start, end));
        }

        return ranges;
    }

    /// <summary>
    /// Passes the history manager so the whole edit becomes one undoable transaction named
    /// AutoSplitBySilence.
    /// </summary>
    public void Apply(
        Scene scene,
        Element element,
        IReadOnlyList<TimeRange> ranges,
        SilenceSplitMode mode,
        bool includeLinked)
    {
        ApplyCore(scene, element, ranges, mode, includeLinked, history);
    }

    /// <summary>
    /// Runs each request without history and returns the ones that changed the scene. For
    /// RippleDelete with several requests, each request only records its gaps, and one RippleBatch
    /// pass after all cuts moves elements, so the scene-time ranges of later requests are cut
    /// before anything shifts. No pending is passed there because new pieces are already in
    /// Children by then.
    /// </summary>
    internal SilenceSplitRequest[] ApplyBatch(
        Scene scene,
        IReadOnlyList<SilenceSplitRequest> requests,
        SilenceSplitMode mode,
        bool includeLinked,
        CancellationToken cancellationToken,
        IProgress<int>? progress = null)
    {
        var applied = new List<SilenceSplitRequest>(requests.Count);
        List<(int[] Layers, TimeRange[] Ranges)>? deferredRipple = mode == SilenceSplitMode.RippleDelete
            && requests.Count > 1
            ? []
            : null;
        foreach (var request in requests)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (ApplyCore(
                scene,
                request.Element,
                request.Ranges,
                mode,
                includeLinked,
                recorder: null,
                cancellationToken,
                progress,
                deferredRipple))
            {
                applied.Add(request);
            }
        }

        if (deferredRipple is { Count: > 0 })
        {
            RippleBatch(scene, deferredRipple, [], cancellationToken);
        }

        // A cancellation arriving after the last check inside the loop or RippleBatch still throws
        // here instead of returning a result.
        cancellationToken.ThrowIfCancellationRequested();
        return applied.ToArray();
    }

    /// <summary>
    /// Returns false without changes when the targets don't resolve, and throws on an undefined
    /// mode or when any linked target is locked. Returns true only when a split made a new piece or
    /// a piece was removed.
    /// </summary>
    private bool ApplyCore(
        Scene scene,
        Element element,
        IReadOnlyList<TimeRange> ranges,
        SilenceSplitMode mode,
        bool includeLinked,
        HistoryManager? recorder = null,
        CancellationToken cancellationToken = default,
        IProgress<int>? progress = null,
        List<(int[] Layers, TimeRange[] Ranges)>? deferredRipple = null)
    {
        if (!TryResolveTargets(
            scene,
            element,
            ranges,
            includeLinked,
            out var group,
            out var groupIndex,
            out var originals))
        {
            return false;
        }

        if (!Enum.IsDefined(mode))
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        if (originals.Any(scene.IsElementLocked))
        {
            throw new InvalidOperationException(Strings.SilenceSplit_LockedLinked);
        }

        // Sorted and distinct, so equal layer sets produce equal arrays for s_layerSetComparer.
        var layers = originals.Select(e => e.ZIndex.Value)
            .Distinct()
            .Order()
            .ToArray();
        var orderedRanges = ranges.OrderBy(r => r.Start).ToArray();
        var parts = originals.ToList();
        // A SplitBatch is used only when no target holds a portal object or a time-expression
        // controller, and every owned splittable is a sound source, scene sound, scene drawable or
        // plain video source without a speed expression. With a batch, new pieces stay out of
        // Children until the end of Mutate.
        var batch = originals.All(e => e.Objects.All(o =>
                o is not PortalObject
                && (o is not DrawableTimeController controller || !MediaTimeMapping.HasTimeExpression(controller)))
            && ElementStructureService.OwnedSplittables(e).All(o =>
                (o is SourceSound or SceneSound or SceneDrawable || o.GetType() == typeof(SourceVideo))
                && o is not ITimeMappedSource { Speed: IExpressionProperty<float> { HasExpression: true } }))
            ? new SplitBatch(scene) : null;
        // Captured before splitting so the scene duration can later cover the targets' original
        // right edge.
        var maximumEnd = originals.Max(e => e.Range.End);
        var changed = false;
        void Mutate()
        {
            // Edges are deduplicated so ranges sharing an edge cut only once, and cuts run from
            // right to left.
            var cuts = ranges.SelectMany(r => new[] { r.Start, r.End })
                .Distinct()
                .OrderDescending()
                .ToArray();
            var cutIndex = 0;
            var reported = 0;
            foreach (var cut in cuts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only original elements are tested for each cut. If any of them fails to split,
                // the whole operation throws ShortSegment.
                var targets = originals.Where(e => e.Start.Value < cut && cut < e.Range.End).ToArray();
                var split = ElementStructureService.SplitCore(scene, targets, cut, batch,
                    configuration.AutoAdjustSceneDuration.Value, decoders);
                if (split.Count != targets.Length)
                {
                    throw new InvalidOperationException(Strings.SilenceSplit_ShortSegment);
                }
                parts.AddRange(split);
                // Scales to 0–99 using long math to avoid overflow: with 4 cuts the values are 24,
                // 49, 74 and 99, and a value is reported only when it rises.
                var progressValue = (int)((cutIndex + 1) * 99L / cuts.Length);
                if (progressValue > reported)
                {
                    reported = progressValue;
                    progress?.Report(progressValue);
                }
                cutIndex++;
            }

            var removed = new List<Element>();
            if (mode != SilenceSplitMode.Split)
            {
                // Parts and ranges are both walked by start, and ranges ending at or before a
                // part's start are skipped for good. A part is removed only when it lies wholly
                // inside the current range: with ranges 2–4 s and 6–8 s, the pieces 2–4 and 6–8 go
                // while 4–6 stays.
                var index = 0;
                foreach (var part in parts.OrderBy(e => e.Start.Value))
                {
                    while (index < orderedRanges.Length && orderedRanges[index].End <= part.Start.Value)
                    {
                        index++;
                    }

                    if (index < orderedRanges.Length
                        && part.Start.Value >= orderedRanges[index].Start
                        && part.Range.End <= orderedRanges[index].End)
                    {
                        removed.Add(part);
                    }
                }
            }

            var removedSet = removed.ToHashSet();
            changed = parts.Count > originals.Length || removed.Count > 0;
            // In batch mode new pieces were never added to Children, so only removed originals are
            // detached; removed new pieces are simply left out of pending.
            var detached = batch is null ? removed.ToArray() : originals.Where(removedSet.Contains).ToArray();
            foreach (var element in detached)
            {
                scene.RemoveChild(element);
            }

            scene.RemoveElementsFromGroups(detached.Select(e => e.Id.Value).ToArray());
            var pending = batch is null
                ? []
                : parts.Skip(originals.Length).Where(e => !removedSet.Contains(e)).ToArray();
            // Ripple runs before pending is added to Children, so pending is handed to RippleBatch
            // to shift new pieces too. In deferred mode, only a request that changed something
            // records its gap.
            if (mode == SilenceSplitMode.RippleDelete)
            {
                if (deferredRipple is not null)
                {
                    if (changed)
                    {
                        deferredRipple.Add((layers, orderedRanges));
                    }
                }
                else
                {
                    RippleBatch(scene, [(layers, orderedRanges)], pending, cancellationToken);
                }
            }

            if (batch is not null)
            {
                var removedIds = removed.Select(e => e.Id.Value).ToHashSet();
                // The batch's pending groups, reversed, lose removed ids and are kept only with at
                // least two members left. They go right after the original link group when it
                // keeps two survivors, and at its index otherwise. Without a link group,
                // groupIndex equals the group count so they are appended, and Math.Min keeps the
                // offset within the current count.
                var splitGroups = batch.PendingGroups.AsEnumerable().Reverse().Select(pendingGroup =>
                    pendingGroup.Where(id => !removedIds.Contains(id)).ToImmutableHashSet()
                ).Where(pendingGroup => pendingGroup.Count >= 2).ToArray();
                var resumeGroup = group is not null && group.Count(id => !removedIds.Contains(id)) >= 2;
                var groupOffset = Math.Min(groupIndex + (resumeGroup ? 1 : 0), scene.Groups.Count);
                scene.Groups.InsertRange(groupOffset, splitGroups);
                scene.Children.AddRange(pending);
                if (parts.Count > originals.Length)
                {
                    scene.ExtendDurationToCover(maximumEnd,
                        configuration.AutoAdjustSceneDuration.Value);
                }
            }
        }
        // Without a recorder, as in batch and copy runs, changes are made directly and form no
        // history step.
        if (recorder is null)
        {
            Mutate();
        }
        else
        {
            recorder.ExecuteInTransaction(Mutate, CommandNames.AutoSplitBySilence);
        }

        return changed;
    }

    /// <summary>
    /// Fails for an element not in the scene, a locked element, a scene without a Uri or an empty
    /// range list. With includeLinked, the targets are all scene children in the element's link
    /// group, and groupIndex is that group's position. Otherwise the target is the single element,
    /// and groupIndex is the group count so later inserts append.
    /// </summary>
    private static bool TryResolveTargets(
        Scene scene,
        Element element,
        IReadOnlyList<TimeRange> ranges,
        bool includeLinked,
        out ImmutableHashSet<Guid>? group,
        out int groupIndex,
        out Element[] originals)
    {
        group = null;
        groupIndex = -1;
        originals = [];
        if (!scene.Children.Contains(element)
            || scene.IsElementLocked(element)
            || scene.Uri is null
            || ranges.Count == 0)
        {
            return false;
        }

        var linked = includeLinked ? scene.FindGroup(element.Id.Value) : null;
        group = linked;
        groupIndex = linked is null ? scene.Groups.Count : scene.Groups.IndexOf(linked);
        originals = linked is null
            ? [element]
            : scene.Children.Where(e => linked.Contains(e.Id.Value)).ToArray();
        return true;
    }

    /// <summary>
    /// Gap is a stretch to close. Barrier is the start of the first locked element at or after the
    /// gap's end, from which this gap's shift no longer applies, or null when none follows.
    /// </summary>
    private readonly record struct RippleWindow(TimeRange Gap, MediaTime? Barrier);

    /// <summary>
    /// Compares layer arrays by content in order, so requests on the same sorted layer set fall
    /// into one group.
    /// </summary>
    private static readonly EqualityComparer<int[]> s_layerSetComparer = EqualityComparer<int[]>.Create(
        (left, right) => left.AsSpan().SequenceEqual(right),
        layers =>
        {
            var hash = new HashCode();
            foreach (var layer in layers)
            {
                hash.Add(layer);
            }

            return hash.ToHashCode();
        });

    /// <summary>
    /// For each distinct layer set, merges its requests' ranges and keeps the parts no element on
    /// those layers covers; every layer of the set gets those windows. Each layer is then shifted
    /// once by RippleLayer, and pending joins the lookup so pieces not yet in Children move too.
    /// </summary>
    private static void RippleBatch(
        Scene scene,
        List<(int[] Layers, TimeRange[] Ranges)> requests,
        Element[] pending,
        CancellationToken cancellationToken)
    {
        var elementsByLayer = scene.Children.Concat(pending).ToLookup(element => element.ZIndex.Value);
        var windowsByLayer = new Dictionary<int, List<RippleWindow>>();
        foreach (var group in requests.GroupBy(request => request.Layers, s_layerSetComparer))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var combined = new List<TimeRange>();
            foreach (var range in group.SelectMany(request => request.Ranges).OrderBy(range => range.Start))
            {
                if (combined.Count > 0 && range.Start <= combined[^1].End)
                {
                    combined[^1] = combined[^1].Union(range);
                }
                else
                {
                    combined.Add(range);
                }
            }

            var elements = group.Key.SelectMany(layer => elementsByLayer[layer]).OrderBy(element => element.Start.Value).ToArray();
            // elements holds every element on these layers ordered by start, and lockedStarts holds
            // the start times of the locked ones among them in the same order.
            var lockedStarts = elements.Where(scene.IsElementLocked).Select(element => element.Start.Value).ToArray();
            var windows = new List<RippleWindow>();
            var lockedIndex = 0;
            foreach (var gap in CommonGaps(elements, combined))
            {
                while (lockedIndex < lockedStarts.Length && lockedStarts[lockedIndex] < gap.End)
                {
                    lockedIndex++;
                }

                // When the first locked start at or after the gap equals the gap's end, a locked
                // element sits right against the gap and nothing can move, so the gap is dropped.
                MediaTime? barrier = lockedIndex < lockedStarts.Length ? lockedStarts[lockedIndex] : null;
                if (barrier != gap.End)
                {
                    windows.Add(new RippleWindow(gap, barrier));
                }
            }

            if (windows.Count == 0)
            {
                continue;
            }

            foreach (var layer in group.Key)
            {
                if (!windowsByLayer.TryGetValue(layer, out var windowsForLayer))
                {
                    windowsByLayer.Add(layer, windowsForLayer = []);
                }

                windowsForLayer.AddRange(windows);
            }
        }

        foreach (var (layer, windows) in windowsByLayer)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RippleLayer(scene, elementsByLayer[layer], windows);
        }
    }

    /// <summary>
    /// Sweeps the slices between sorted gap edges, counting each slice once even when windows
    /// overlap. The slice length is added at the slice end and subtracted again at the chosen
    /// window's barrier. A running sum of these deltas then gives each element's leftward shift.
    /// </summary>
    private static void RippleLayer(Scene scene, IEnumerable<Element> elements, List<RippleWindow> windows)
    {
        windows.Sort((left, right) => left.Gap.Start.CompareTo(right.Gap.Start));
        var boundaries = windows.Select(window => window.Gap.Start).Concat(windows.Select(window => window.Gap.End))
            .Distinct().Order().ToArray();
        // The comparer reverses the order, so the queue returns the greatest key: (true, 0) for no
        // barrier outranks any (false, barrier), and among barriers the latest wins.
        var live = new PriorityQueue<RippleWindow, (bool, MediaTime)>(
            Comparer<(bool, MediaTime)>.Create((left, right) => right.CompareTo(left)));
        var deltas = new SortedDictionary<MediaTime, MediaTime>();
        var next = 0;
        for (var i = 1; i < boundaries.Length; i++)
        {
            var start = boundaries[i - 1];
            while (next < windows.Count && windows[next].Gap.Start == start)
            {
                var window = windows[next++];
                live.Enqueue(window, (window.Barrier is null, window.Barrier.GetValueOrDefault()));
            }

            // Only the top window is dropped when it ends at or before this slice; expired windows
            // lower down are removed once they reach the top.
            while (live.TryPeek(out _, out _) && live.Peek().Gap.End <= start)
            {
                live.Dequeue();
            }

            if (!live.TryPeek(out var gap, out _))
            {
                continue;
            }

            // With windows 2–5 s (no barrier) and 8–9 s (barrier 12 s), slice 2–5 adds 3 at 5 s,
            // slice 5–8 has no live window, and slice 8–9 adds 1 at 9 s and −1 at 12 s. Elements
            // starting at 6, 10 and 12 s then move left by 3, 4 and 3 s.
            var delta = boundaries[i] - start;
            deltas[boundaries[i]] = deltas.GetValueOrDefault(boundaries[i]) + delta;
            if (gap.Barrier is { } barrier)
            {
                deltas[barrier] = deltas.GetValueOrDefault(barrier) - delta;
            }
        }

        var positions = deltas.ToArray();
        var index = 0;
        var shift = MediaTime.Zero;
        foreach (var element in elements.OrderBy(element => element.Start.Value))
        {
            while (index < positions.Length && positions[index].Key <= element.Start.Value)
            {
                shift += positions[index++].Value;
            }

            // Only unlocked elements with a positive accumulated shift move. Each barrier lies
            // past its gap's end, so a subtraction never precedes its addition.
            if (shift > MediaTime.Zero && !scene.IsElementLocked(element))
            {
                element.Start.Value -= shift;
            }
        }
    }

    /// <summary>
    /// Yields, in order, the parts of each range that no given element covers.
    /// </summary>
    private static IEnumerable<TimeRange> CommonGaps(Element[] elements, IReadOnlyList<TimeRange> ranges)
    {
        var occupied = elements.Select(e => e.Range).ToArray();
        // Both inputs are already in timeline order (elements are kept sorted; ranges sorted and merged by the caller),
        // so a single merge walk subtracts all occupied intervals from each protected range in O(elements) and
        // allocates no intermediate list. The forward-only cursor over `occupied` is advanced per protected
        // range; entries that end before the cursor are dead for every later range.
        var firstOccupied = 0;
        foreach (var range in ranges)
        {
            var cursor = range.Start;
            while (firstOccupied < occupied.Length && occupied[firstOccupied].End <= cursor)
            {
                firstOccupied++;
            }

            for (var i = firstOccupied; i < occupied.Length; i++)
            {
                var clip = occupied[i];
                if (clip.End <= cursor)
                {
                    continue;
                }

                if (clip.Start >= range.End)
                {
                    break;
                }

                if (clip.Start > cursor)
                {
                    // For range 2–10 s with clips 1–3 s and 5–6 s, the cursor moves to 3, yields
                    // 3–5 and moves to 6; the tail 6–10 is yielded after the loop.
                    yield return TimeRange.FromRange(cursor, clip.Start);
                }

                if (clip.End > cursor)
                {
                    cursor = clip.End;
                }

                if (cursor >= range.End)
                {
                    break;
                }
            }

            if (cursor < range.End)
            {
                yield return TimeRange.FromRange(cursor, range.End);
            }
        }
    }
}

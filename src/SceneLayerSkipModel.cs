/*
 * Walks a scene's layers and lists the elements that must be rendered for a time span, each paired
 * with the content window it should show and the origin of its frame grid.
 * EnumerateRenderableElements starts Visit on each top-level child. Visit drops disabled, skipped
 * and hidden layers, splits an element's span into playing and frozen pieces through VisualRanges,
 * and then recurses into matte sources, portal sub-layers and the layers under a scene-change
 * transition. All nested calls share the visiting path set, the transition participants and the
 * cached replay window. Deltas reports the parts of a span that an element leaves uncovered.
 */
using Beutl.Composition;
using Beutl.Graphics;
using Beutl.Media;
using Beutl.ProjectSystem;

namespace Beutl.Editor;

internal static class SceneLayerSkipModel
{
    /// <summary>
    /// Results are produced lazily, so nothing is computed until the caller enumerates them. One
    /// element can be reported several times with different windows. A null window marks an element
    /// reached through time remapping, whose own clock decides what it shows.
    /// </summary>
    public static IEnumerable<(Element element, TimeRange? window, MediaTime? origin)>
        EnumerateRenderableElements(
            Scene scene,
            CompositionTarget target,
            TimeRange? window,
            Rational? frameRate = null,
            MediaTime? frameOrigin = null)
    {
        SceneLayerSnapshot layers = SceneLayerSnapshot.Build(scene, target);
        // Holds only the elements on the current recursion path, because Visit removes each one in
        // its finally block. A cycle therefore ends, but an element reached by two separate routes
        // is still reported on both.
        HashSet<Element> visiting = new();
        // Transitions only matter for the main output. Other targets get an empty set, so
        // VisualRanges and HasSceneChange treat every element as a plain clip.
        HashSet<Element> participants = target == CompositionTarget.Main
            ? ElementTransitions.GetParticipants(scene)
            : [];
        // Grid used to snap matte samples in MatteSources and portal count samples in SceneCounts.
        Rational rate = frameRate ?? scene.GetFrameRate();
        // Filled on the first remapped matte lookup with the union of all top-level ranges, then
        // reused by every later lookup in this enumeration.
        TimeRange? replayWindow = null;
        foreach (Element element in scene.Children)
        {
            foreach ((Element visited, TimeRange? visitedWindow, MediaTime? dependencyOrigin) in
                     Visit(element, window, false, frameOrigin))
            {
                yield return (visited, visitedWindow, dependencyOrigin);
            }
        }

        IEnumerable<(Element element, TimeRange? window, MediaTime? origin)> Visit(
            Element element,
            TimeRange? requested,
            bool matte,
            MediaTime? origin,
            bool remapped = false,
            TimeRange? drawnOver = null)
        {
            // The matte flag reaches ShouldSkip so that layer skipping can treat a layer
            // differently when it only serves as a matte.
            if (!element.IsEnabled.Value || layers.ShouldSkip(element.ZIndex.Value, target, matte))
            {
                yield break;
            }
            // Matte sources pass this check even when hidden from output, since they shape another
            // layer rather than appear themselves.
            if (target == CompositionTarget.Main && !matte && !element.IsVisibleInOutput.Value)
            {
                yield break;
            }

            // Add fails when the element is already on the current path, which stops mattes or
            // portals that lead back to themselves.
            if (!visiting.Add(element))
            {
                yield break;
            }

            try
            {
                foreach ((TimeRange sampledWindow, TimeRange contentWindow) in VisualRanges(element, requested))
                {
                    // A caller passes drawnOver to draw a frozen element only into gaps. Matte
                    // lookups and portal counts then use that gap, while the content window still
                    // says which instant the element shows.
                    TimeRange frameWindow = drawnOver ?? sampledWindow;
                    // Frame-indexed clips reset their clock to their own origin; the frame
                    // window belongs to the enclosing scene, not to this element.
                    MediaTime? dependencyOrigin = remapped ? null : origin;
                    yield return (element, remapped ? null : contentWindow, dependencyOrigin);
                    if (target == CompositionTarget.Main && element.MatteMode.Value != MatteMode.None)
                    {
                        // A remapped element's time bears no relation to the scene frame window,
                        // so its matte source is searched across the whole span covered by the
                        // top-level children.
                        TimeRange source = remapped
                            ? replayWindow ??= scene.Children.Select(static e => e.Range)
                                .Aggregate(static (a, b) => a.Union(b))
                            : frameWindow;
                        foreach ((int sourceZIndex, TimeRange sourceWindow) in MatteSources(element, source,
                                     dependencyOrigin))
                        {
                            // Every child on the source layer is visited as a matte, with the same
                            // dependency origin so its samples share the grid.
                            foreach (Element candidate in scene.Children)
                            {
                                if (candidate.ZIndex.Value == sourceZIndex)
                                {
                                    foreach ((
                                        Element childElement, TimeRange? childWindow, MediaTime? childOrigin) in Visit(
                                        candidate, sourceWindow, true, dependencyOrigin))
                                    {
                                        yield return (childElement, childWindow, childOrigin);
                                    }
                                }
                            }
                        }
                    }

                    if (target == CompositionTarget.Main)
                    {
                        // True when VisualRanges returned a frozen instant in place of the drawn
                        // span, as in a held transition frame.
                        bool held = contentWindow != frameWindow;
                        foreach (PortalObject? portal in element.Objects.OfType<PortalObject>())
                        {
                            if (!portal.IsEnabled.Value)
                            {
                                continue;
                            }
                            
                            // Only enabled time controllers placed after this portal in the
                            // element's object list count; earlier ones do not remap its inputs.
                            bool remapsInputs = remapped ||
                                element.Objects.SkipWhile(obj => obj != portal).Skip(1)
                                    .OfType<DrawableTimeController>().Any(controller => controller.IsEnabled.Value);
                            // A plain portal on a playing, non-matte element adds nothing here.
                            if (!(matte || remapsInputs || held))
                            {
                                continue;
                            }

                            foreach ((int? sceneCount, TimeRange range) in SceneCounts(portal, frameWindow,
                                         contentWindow, origin))
                            {
                                // The group covers z from portal+1 to portal+count inclusive; a
                                // null count leaves the upper end open. Example: portal z 4 with
                                // count 3 gives layers 5, 6 and 7.
                                int groupZ = portal.ZIndex.Value + 1;
                                int? groupEnd = sceneCount is null ? null : portal.ZIndex.Value + sceneCount.Value;
                                foreach (Element candidate in scene.Children)
                                {
                                    if (candidate.ZIndex.Value < groupZ)
                                    {
                                        continue;
                                    }
                                    if (groupEnd is not null && candidate.ZIndex.Value > groupEnd.Value)
                                    {
                                        continue;
                                    }

                                    // For a frozen element, only sub-layers present at the frozen
                                    // instant can contribute.
                                    if (held && !candidate.CoversGraphicsTime(contentWindow.Start))
                                    {
                                        continue;
                                    }

                                    if (matte || remapsInputs)
                                    {
                                        foreach ((
                                            Element childElement, TimeRange? childWindow,
                                            MediaTime? childOrigin) in Visit(candidate, range, matte, origin,
                                                remapsInputs))
                                        {
                                            yield return (childElement, childWindow, childOrigin);
                                        }
                                    }

                                    if (held)
                                    {
                                        // The sub-layer is shown at the frozen instant but drawn
                                        // only over the parts of the sampled range it does not
                                        // itself cover.
                                        foreach (TimeRange delta in Deltas(candidate, range))
                                        {
                                            foreach ((Element childElement, TimeRange? childWindow,
                                                MediaTime? childOrigin) in
                                                Visit(candidate, contentWindow, matte, origin, remapsInputs, delta))
                                            {
                                                yield return (childElement, childWindow, childOrigin);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (target == CompositionTarget.Main && !matte && contentWindow != frameWindow &&
                        HasSceneChange(element, frameWindow))
                    {
                        // Underlying static layers cover the whole handle. The transition
                        // element's own held delta only supplies transparency where it overlaps.
                        foreach (Element candidate in scene.Children)
                        {
                            // Only layers strictly beneath this element that exist at the frozen
                            // instant are considered. Each is drawn frozen into whatever part of
                            // the frame window it leaves uncovered.
                            if (candidate.ZIndex.Value >= element.ZIndex.Value ||
                                !candidate.CoversGraphicsTime(contentWindow.Start))
                            {
                                continue;
                            }

                            foreach (TimeRange delta in Deltas(candidate, frameWindow))
                            {
                                foreach ((Element childElement, TimeRange? childWindow, MediaTime? childOrigin) in
                                         Visit(candidate, contentWindow, false, origin, remapped, delta))
                                {
                                    yield return (childElement, childWindow, childOrigin);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                visiting.Remove(element);
            }
        }

        // True only for transition participants whose start or end boundary is a scene change
        // touching the given frames.
        bool HasSceneChange(Element element, TimeRange frames)
        {
            if (!participants.Contains(element))
            {
                return false;
            }

            foreach (TransitionBoundary? boundary in new[]
                     {
                         ElementTransitions.GetBoundaryAtStart(element),
                         ElementTransitions.GetBoundaryAtEnd(element)
                     })
            {
                if (boundary is not { } candidate || !ElementTransitions.IsSceneChange(ref candidate))
                {
                    continue;
                }

                // An empty span stands for one instant and is tested by containment; otherwise any
                // overlap counts.
                if (frames.IsEmpty
                        ? candidate.Region.Contains(frames.Start)
                        : candidate.Region.Intersects(frames))
                {
                    return true;
                }
            }

            return false;
        }

        // A visual matte has one video ancestor even when transition ownership means
        // several source participant elements can expose that layer to the renderer.
        IEnumerable<(int sourceZIndex, TimeRange window)> MatteSources(
            Element element,
            TimeRange frames,
            MediaTime? origin)
        {
            // With no span to split, or an automatic source kind, the source is looked up once at
            // the span's start and applies to the whole span.
            if (frames.IsEmpty || element.MatteSourceKind.Value == MatteSourceKind.Automatic)
            {
                if (element.GetMatteSourceZIndex(scene, frames.Start) is { } sourceZIndex)
                {
                    yield return (sourceZIndex, frames);
                }
                yield break;
            }

            // Split points are the span ends plus every child start or end strictly inside, so
            // each segment has one fixed set of live layers.
            SortedSet<MediaTime> timeline = [frames.Start, frames.End];
            foreach (Element source in scene.Children)
            {
                if (source.Start.Value > frames.Start && source.Start.Value < frames.End)
                {
                    timeline.Add(source.Start.Value);
                }
                if (source.Range.End > frames.Start && source.Range.End < frames.End)
                {
                    timeline.Add(source.Range.End);
                }
            }

            MediaTime segmentStart = frames.Start;
            foreach (MediaTime segmentEnd in timeline.Skip(1))
            {
                TimeRange segment = TimeRange.FromRange(segmentStart, segmentEnd);
                MediaTime sample = segmentStart;
                segmentStart = segmentEnd;
                if (origin is { } dependencyOrigin)
                {
                    // Moves the sample onto the origin's frame grid using the given rounding.
                    // Example: at 30 fps with origin 0, a segment starting at 0.05 s is frame 1.5,
                    // which rounds up to 2, so the sample becomes 2/30 s.
                    long sourceFrame = (sample - dependencyOrigin).ToFrame(rate, MidpointRounding.ToPositiveInfinity);
                    sample = dependencyOrigin + MediaTime.FromFrames(sourceFrame, rate);
                }
                // If snapping pushes the sample to or past the segment end, the segment holds no
                // frame and yields nothing.
                if (sample < segmentEnd &&
                    element.GetMatteSourceZIndex(scene, sample) is { } sampledSourceZIndex)
                {
                    yield return (sampledSourceZIndex, segment);
                }
            }
        }

        IEnumerable<(TimeRange frameWindow, TimeRange contentWindow)> VisualRanges(
            Element element,
            TimeRange? requested)
        {
            TransitionBoundary? start = participants.Contains(element)
                ? ElementTransitions.GetBoundaryAtStart(element)
                : null;
            TransitionBoundary? end = participants.Contains(element)
                ? ElementTransitions.GetBoundaryAtEnd(element)
                : null;
            TransitionBoundary[] boundaries =
            [
                .. new[] { start, end }.OfType<TransitionBoundary>()
            ];
            // With no request, the element is covered over its own range widened by its transition
            // regions.
            TimeRange requestedWindow = requested ?? boundaries.Aggregate(element.Range,
                (range, boundary) => range.Union(boundary.Region));
            TimeRange ordinary = element.Range;
            // An outgoing transition covers the frame where body meets handle to
            // prevent an empty gap. The incoming owner draws that frame, so the
            // outgoing owner must not also draw its body there.
            if (end is { Incoming: not null } endBoundary && endBoundary.Region.End < ordinary.End)
            {
                // Trims the body so it stops where the outgoing region ends, leaving the shared
                // frame to the incoming owner.
                ordinary = TimeRange.FromRange(ordinary.Start, endBoundary.Region.End);
            }

            // An empty window is a single instant. It is answered by the first boundary whose
            // region contains it; otherwise it is answered by the body, if the body contains it.
            if (requestedWindow.IsEmpty)
            {
                foreach (TransitionBoundary boundary in boundaries)
                {
                    if (boundary.Region.Contains(requestedWindow.Start))
                    {
                        MediaTime sample = ReferenceEquals(boundary.Outgoing, element)
                            ? boundary.GetOutgoingTime(requestedWindow.Start)
                            : boundary.GetIncomingTime(requestedWindow.Start);
                        // A zero-length content window means the element shows one fixed instant.
                        yield return (requestedWindow, new TimeRange(sample, MediaTime.Zero));
                        yield break;
                    }
                }

                if (ordinary.Contains(requestedWindow.Start))
                {
                    yield return (requestedWindow, requestedWindow);
                }
                yield break;
            }

            // Boundaries run start before end, and cursor marks how far the window has been handed
            // out, so the body pieces between regions are emitted in order.
            MediaTime cursor = requestedWindow.Start;
            foreach (TransitionBoundary boundary in boundaries)
            {
                TimeRange active = boundary.Region.Intersect(requestedWindow);
                if (active.IsEmpty)
                {
                    continue;
                }

                TimeRange leading = ordinary.Intersect(TimeRange.FromRange(cursor, active.Start));
                if (!leading.IsEmpty)
                {
                    yield return (leading, leading);
                }

                bool outgoing = ReferenceEquals(boundary.Outgoing, element);
                // The outgoing side freezes at its time for the region end, and the incoming side
                // freezes at its time for the region start.
                MediaTime heldTime = outgoing
                    ? boundary.GetOutgoingTime(boundary.Region.End)
                    : boundary.GetIncomingTime(boundary.Region.Start);
                // Clamps the hold point into the active part, so both pieces below stay inside it.
                MediaTime holdStart = heldTime < active.Start
                    ? active.Start
                    : heldTime > active.End ? active.End : heldTime;
                TimeRange beforeHold = TimeRange.FromRange(active.Start, holdStart);
                TimeRange afterHold = TimeRange.FromRange(holdStart, active.End);
                // Example: body [0,10), outgoing region [8,12), and an outgoing time of 10 at the
                // region end. This gives [0,8) playing, [8,10) playing and [10,12) frozen at 10.
                // The incoming side instead freezes before the hold point and plays after it.
                if (!beforeHold.IsEmpty)
                {
                    yield return (beforeHold, outgoing ? beforeHold : new TimeRange(heldTime, MediaTime.Zero));
                }

                if (!afterHold.IsEmpty)
                {
                    yield return (afterHold, outgoing ? new TimeRange(heldTime, MediaTime.Zero) : afterHold);
                }

                cursor = active.End;
            }

            // Whatever body remains after the last region plays normally.
            TimeRange trailing = ordinary.Intersect(TimeRange.FromRange(cursor, requestedWindow.End));
            if (!trailing.IsEmpty)
            {
                yield return (trailing, trailing);
            }
        }

        IEnumerable<(int? SceneCount, TimeRange SampledWindow)> SceneCounts(
            PortalObject portal,
            TimeRange frames,
            TimeRange content,
            MediaTime? frameOrigin)
        {
            // One context is reused for each sample, with only its Time changed between
            // evaluations.
            CompositionContext context =
                new(content.Start)
                    { FrameRate = rate };
            // Without an expression the count is the same at every time, so a single result for
            // the whole span is enough.
            if (portal.Count.Expression is null || content.IsEmpty)
            {
                // Fixed counts depend on nothing evaluable; keep the drawn deltas.
                yield return (context.Get(portal.Count), frames);
                yield break;
            }

            // Without a grid origin, per-frame sampling is impossible, so the group is left
            // open-ended.
            if (frameOrigin is not { } origin)
            {
                yield return (null, frames);
                yield break;
            }

            // Evaluates the count at every grid frame from the span's start up to, but excluding,
            // its end, and yields each as an instant.
            long frame = (frames.Start - origin).ToFrame(rate, MidpointRounding.ToPositiveInfinity);
            while (true)
            {
                MediaTime sampled = origin + MediaTime.FromFrames(frame, rate);
                if (sampled >= frames.End)
                {
                    break;
                }
                context.Time = sampled;
                yield return (context.Get(portal.Count), new TimeRange(sampled, MediaTime.Zero));
                frame++;
            }
        }
    }

    /// <summary>
    /// Returns the parts of frames that the element does not cover, at most one gap before and one
    /// after its range.
    /// </summary>
    internal static IEnumerable<TimeRange> Deltas(Element element, TimeRange frames)
    {
        if (frames.IsEmpty)
        {
            if (!element.CoversGraphicsTime(frames.Start))
            {
                yield return frames;
            }
            yield break;
        }

        // Example: frames [0,10) against an element spanning [3,7) yields [0,3) and [7,10); with
        // no overlap the whole span is returned.
        TimeRange covered = frames.Intersect(element.Range);
        if (covered.IsEmpty)
        {
            yield return frames;
            yield break;
        }

        if (covered.Start > frames.Start)
        {
            yield return TimeRange.FromRange(frames.Start, covered.Start);
        }

        if (covered.End < frames.End)
        {
            yield return TimeRange.FromRange(covered.End, frames.End);
        }
    }
}

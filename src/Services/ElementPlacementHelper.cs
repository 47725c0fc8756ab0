/*
 * Finds a vacant timeline spot for a set of elements treated as one block and moves them there.
 * FindFreePlacement reduces the elements to their union time range, their lowest layer and a set
 * of row offsets from that layer. FindFreeAnchor then walks a spiral out from a start point and
 * tests each candidate with IsPlacementFree, which rejects any destination row that is locked or
 * that already has an element overlapping the range. The winning anchor becomes a GroupPlacement,
 * and MoveTogether applies its StartDelta and LayerDelta to every element. PlaceTogether chains
 * these calls and throws when the search fails, while StackAboveScene remaps each element's layer
 * through the scene's unlocked-layer count instead.
 */
using Beutl.Logging;
using Beutl.Media;
using Beutl.ProjectSystem;
using Microsoft.Extensions.Logging;

namespace Beutl.Editor.Services;

/// <summary>
/// A placement for elements over the union of their timeline ranges.
/// </summary>
/// <param name="Range">The union of the elements' ranges.</param>
/// <param name="MinZIndex">The smallest <see cref="Beutl.ProjectSystem.Element.ZIndex"/> of the group.</param>
/// <param name="RowOffsets">Destination rows relative to <paramref name="MinZIndex"/>.</param>
/// <param name="Start">The start the group is placed at.</param>
/// <param name="ZIndex">The layer the group is placed at.</param>
internal readonly record struct GroupPlacement(
    TimeRange Range,
    int MinZIndex,
    IReadOnlySet<int> RowOffsets,
    MediaTime Start,
    int ZIndex)
{
    /// <summary>
    /// Time shift applied to every element: a union range starting at 10s with Start at 12s moves
    /// each element 2s later.
    /// </summary>
    public MediaTime StartDelta => Start - Range.Start;

    /// <summary>
    /// Layer shift: MinZIndex 3 placed at ZIndex 5 adds 2 to every element's layer.
    /// </summary>
    public int LayerDelta => ZIndex - MinZIndex;
}

/// <summary>
/// Finds vacant positions on the timeline and moves elements there.
/// </summary>
internal static class ElementPlacementHelper
{
    private static readonly ILogger s_logger = Log.CreateLogger(typeof(ElementPlacementHelper));

    /// <summary>
    /// Caps the candidate positions FindFreeAnchor tries before it returns null, so a crowded or
    /// fully locked scene cannot loop forever.
    /// </summary>
    private const int MaxSearchSteps = 100_000;

    /// <summary>
    /// Searches outward from the clicked point for a spot where a placement holds.
    /// </summary>
    internal static (MediaTime Start, int ZIndex)? FindFreeAnchor(
        Scene scene, TimeRange range, IReadOnlySet<int> rowOffsets,
        IReadOnlySet<int> lockedRows, MediaTime clickedFrame, int clickedLayer)
    {
        // One frame of the scene is the time step between neighbouring candidate starts.
        MediaTime frameDuration = SceneTimeRangeService.GetFrameDuration(scene);
        // Only the length is kept; each candidate range is rebuilt at the candidate start with
        // this duration.
        MediaTime duration = range.Duration;

        // Start at the point that was clicked.
        MediaTime frame = clickedFrame;
        int layer = clickedLayer;

        if (IsPlacementFree(scene, new TimeRange(frame, duration), layer, rowOffsets, lockedRows))
        {
            return (frame, layer);
        }

        // Spiral outwards over the integer grid (frames x layers), stepping one
        // frame in time or one track at a time.

        // Direction of each leg (0: right, 1: down, 2: left, 3: up).
        int[] dx = [1, 0, -1, 0];
        int[] dy = [0, 1, 0, -1];
        // leg is the length of the current leg, step counts moves within it, turns counts finished
        // legs, and steps counts all moves toward the cap.
        int direction = 0;
        int leg = 1;
        int step = 0;
        int turns = 0;
        int steps = 0;

        while (true)
        {
            // The frame step is scaled by dx (-1, 0 or 1) in flicks, so vertical legs leave the
            // time unchanged.
            frame += new MediaTime(frameDuration.Flicks * dx[direction]);
            layer += dy[direction];

            // Do not go above the first track or before the scene's origin.
            if (frame < MediaTime.Zero)
                frame = MediaTime.Zero;
            if (layer < 0)
                layer = 0;

            if (IsPlacementFree(scene, new TimeRange(frame, duration), layer, rowOffsets, lockedRows))
            {
                return (frame, layer);
            }

            // Only moves after the clicked point are counted, so at most MaxSearchSteps + 1
            // positions are tested.
            if (++steps >= MaxSearchSteps)
            {
                s_logger.LogWarning(
                    "FindFreeAnchor gave up after {Steps} steps without finding a free slot.", steps);
                return null;
            }

            // Turn after each leg; every second turn the next leg is one longer.
            if (++step == leg)
            {
                step = 0;
                // The & 3 wraps direction 3 back to 0.
                direction = (direction + 1) & 3;

                // Leg lengths run 1 right, 1 down, 2 left, 2 up, 3 right, 3 down, and so on, which
                // visits ring after ring around the clicked point.
                if ((++turns & 1) == 0)
                {
                    leg++;
                }
            }
        }
    }

    /// <summary>
    /// Searches for a vacant placement for elements that keep their arrangement,
    /// starting from <paramref name="start"/> and <paramref name="layer"/>.
    /// </summary>
    internal static GroupPlacement? FindFreePlacement(
        Scene scene, IReadOnlyList<Element> elements,
        MediaTime? start = null, int? layer = null)
    {
        (TimeRange range, int minZIndex) = DuplicateHelper.ComputePlacementRange(elements);
        // Offsets of each element's layer from the lowest one: elements on ZIndex 3, 3 and 5 give
        // {0, 2}, because duplicates collapse in the set.
        var elementZIndexOffsets = elements
            .Select(element => element.ZIndex.Value - minZIndex)
            .ToHashSet();
        // Locked layers are collected once and reused for every candidate.
        HashSet<int> lockedRows = GetLockedRows(scene);

        (MediaTime Start, int ZIndex)? anchor = FindFreeAnchor(
            scene,
            range,
            rowOffsets: elementZIndexOffsets,
            lockedRows,
            clickedFrame: start ?? range.Start,
            clickedLayer: layer ?? minZIndex);

        // Without start or layer, the search begins at the group's own start and lowest layer; a
        // null anchor means the step cap was reached.
        if (anchor is not {} point)
            return null;

        return new GroupPlacement(range, minZIndex, elementZIndexOffsets, point.Start, point.ZIndex);
    }

    /// <summary>
    /// Computes where a group that keeps its arrangement lands when its anchor
    /// is placed at the given position.
    /// </summary>
    internal static GroupPlacement PlaceAt(
        IReadOnlyList<Element> elements, MediaTime start, int layer)
    {
        (TimeRange range, int minZIndex) = DuplicateHelper.ComputePlacementRange(elements);
        // Unlike FindFreePlacement, no overlap or lock check is done, and the caller's start and
        // layer are used as given.
        return new GroupPlacement(
            range,
            minZIndex,
            elements.Select(element => element.ZIndex.Value - minZIndex).ToHashSet(),
            start,
            layer);
    }

    /// <summary>
    /// Moves each element onto a layer counted from <paramref name="firstFreeLayer"/>,
    /// skipping locked layers. Under <paramref name="keepsArrangement"/> the layer of
    /// an element's matte source is moved the same way.
    /// </summary>
    internal static void StackAboveScene(
        Scene scene, int firstFreeLayer, IReadOnlyList<Element> elements, bool keepsArrangement)
    {
        // Elements are handled in list order, each one independently.
        foreach (Element element in elements)
        {
            // The new layer is whatever scene.CountUnlockedLayers returns for firstFreeLayer and
            // the element's current layer.
            element.ZIndex.Value = scene.CountUnlockedLayers(firstFreeLayer, element.ZIndex.Value);

            // The matte source layer goes through the same call only when the matte refers to an
            // element by layer, so the reference stays aligned with the remapped layers; otherwise
            // it is left alone.
            if (keepsArrangement && element.MatteSourceKind.Value == MatteSourceKind.Element
                && element.MatteSourceZIndex.Value is int sourceLayer)
            {
                element.MatteSourceZIndex.Value = scene.CountUnlockedLayers(firstFreeLayer, sourceLayer);
            }
        }
    }

    /// <summary>
    /// Moves a group that keeps its arrangement to the nearest place where the
    /// whole group fits without overlapping existing elements.
    /// </summary>
    /// <exception cref="InvalidOperationException">No free place was found.</exception>
    internal static void PlaceTogether(Scene scene, IReadOnlyList<Element> elements)
    {
        // The search starts at the group's current position, so when that spot is already free
        // both deltas are zero and nothing moves.
        GroupPlacement? placement = FindFreePlacement(scene, elements);
        if (placement is not { } target)
            throw new InvalidOperationException(
                "No free place was found for elements that keep their arrangement.");

        MoveTogether(elements, target.StartDelta, target.LayerDelta);
    }

    /// <summary>
    /// Returns the ZIndex of every locked layer in the scene.
    /// </summary>
    internal static HashSet<int> GetLockedRows(Scene scene)
    {
        return scene.Layers
            .Where(layer => layer.IsLocked.Value)
            .Select(layer => layer.ZIndex.Value)
            .ToHashSet();
    }

    /// <summary>
    /// Shifts each element's start and layer by the same deltas, which preserves the positions of
    /// the elements relative to each other.
    /// </summary>
    internal static void MoveTogether(
        IEnumerable<Element> elements, MediaTime startDelta, int layerDelta)
    {
        foreach (Element other in elements)
        {
            other.Start.Value += startDelta;
            other.ZIndex.Value += layerDelta;

            // A matte that points to an element by layer is shifted by the same layer delta, so it
            // keeps pointing at the same relative row.
            if (other.MatteSourceKind.Value == MatteSourceKind.Element
                && other.MatteSourceZIndex.Value is int sourceLayer)
            {
                other.MatteSourceZIndex.Value = sourceLayer + layerDelta;
            }
        }
    }

    /// <summary>
    /// True when any destination row is locked: anchor 4 with offsets {0, 2} and locked rows {6}
    /// gives true.
    /// </summary>
    internal static bool AnyDestinationRowLocked(
        int anchorZIndex, IReadOnlySet<int> rowOffsets, IReadOnlySet<int> lockedRows)
    {
        return rowOffsets.Any(offset => lockedRows.Contains(anchorZIndex + offset));
    }

    private static bool IsPlacementFree(
        Scene scene, TimeRange range, int anchorZIndex,
        IReadOnlySet<int> rowOffsets, IReadOnlySet<int> lockedRows)
    {
        // A spot counts as free only if no destination row has an overlap and none is locked.
        return !IsOverlapping(scene, range, anchorZIndex, rowOffsets)
               && !AnyDestinationRowLocked(anchorZIndex, rowOffsets, lockedRows);
    }

    private static bool IsOverlapping(
        Scene scene, TimeRange range, int anchorZIndex, IReadOnlySet<int> rowOffsets)
    {
        SceneElementIndex rows = scene.ElementIndex;
        // Every destination row is tested against the group's whole union range, not only the span
        // of the element on that row, so any element anywhere inside that range rejects the row.
        foreach (int offset in rowOffsets)
        {
            if (rows.Overlaps(anchorZIndex + offset, range))
                return true;
        }

        return false;
    }
}

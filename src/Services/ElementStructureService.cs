using System.Collections.Immutable;
using Beutl.Engine;
using Beutl.Media;
using Beutl.Media.Decoding;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Beutl.Editor.Services;

/// <summary>
/// Split pieces that are kept out of the scene until the caller adds them, with the link groups they
/// form, so that many cuts can be made before the scene's lists change.
/// </summary>
internal sealed class SplitBatch(Scene scene)
{
    public Scene Scene { get; } = scene;

    public List<ImmutableHashSet<Guid>> PendingGroups { get; } = [];
}

/// <summary>Cuts elements in two.</summary>
internal static class ElementStructureService
{
    /// <summary>Whether a cut at <paramref name="time"/> leaves at least one frame of the element on each side.</summary>
    public static bool LeavesAFrameOnEachSide(Scene scene, Element element, MediaTime time)
    {
        MediaTime frame = SceneTimeRangeService.GetFrameDuration(scene);
        return time - element.Start.Value >= frame && element.Range.End - time >= frame;
    }

    /// <summary>The objects of the element that play a stretch of a source and so move on when it is cut.</summary>
    public static IEnumerable<EngineObject> OwnedSplittables(Element element) => element.Objects.Where(obj => obj is ITimeMappedSource);

    /// <summary>
    /// Cuts each target that leaves a frame on each side at <paramref name="time"/>. The target keeps the
    /// left part; the right part is a copy with new ids, whose sources start where the left part stops
    /// and which takes over the exit transition. The right parts of targets that share a link group form
    /// a new group. Without a batch they join the scene at once, which lengthens as
    /// <paramref name="autoAdjustDuration"/> says; with one they and their groups wait in it. Returns the
    /// right parts. The decoders are not needed to cut.
    /// </summary>
    public static IReadOnlyList<Element> SplitCore(
        Scene scene,
        IReadOnlyList<Element> targets,
        MediaTime time,
        SplitBatch? batch,
        bool autoAdjustDuration,
        DecoderRegistry? decoders)
    {
        var created = new List<(Element Source, Element Piece)>();
        foreach (Element target in targets.Where(target => LeavesAFrameOnEachSide(scene, target, time)))
        {
            var piece = (Element)CoreSerializer.DeserializeFromJsonObject(
                CoreSerializer.SerializeToJsonObject(target, new CoreSerializerOptions { Mode = CoreSerializationMode.UndoRedo, EmbedsCopy = true }),
                typeof(Element));
            ElementTemplateResolver.Renew(piece, []);
            MediaTime left = time - target.Start.Value;
            piece.Start.Value = time;
            piece.Length.Value = target.Range.End - time;
            foreach (ITimeMappedSource source in OwnedSplittables(piece).Cast<ITimeMappedSource>())
                source.OffsetPosition.Value += new MediaTime((long)Math.Round(left.Flicks * source.Speed.Value / 100));
            target.Length.Value = left;
            target.ExitTransition.Value = null;
            created.Add((target, piece));
        }

        foreach (IGrouping<ImmutableHashSet<Guid>?, (Element Source, Element Piece)> linked in created.GroupBy(pair => scene.FindGroup(pair.Source.Id.Value)))
        {
            if (linked.Key is null || linked.Count() < 2) continue;
            ImmutableHashSet<Guid> group = [.. linked.Select(pair => pair.Piece.Id.Value)];
            if (batch is not null) batch.PendingGroups.Add(group);
            else scene.Groups.Insert(scene.Groups.IndexOf(linked.Key) + 1, group);
        }

        if (batch is null)
        {
            foreach ((_, Element piece) in created)
            {
                scene.Children.Add(piece);
                scene.ExtendDurationToCover(piece.Range.End, autoAdjustDuration);
            }
        }

        return [.. created.Select(pair => pair.Piece)];
    }
}

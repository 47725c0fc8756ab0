/*
 * Tests element services for editing rights, placement, splitting, repair of held storage, name
 * lists in notices, and previews of data the editor cannot display. Each test builds its own Scene
 * in memory. In these scenes a locked TimelineLayer blocks editing of the elements that share its
 * ZIndex. The repair test also checks that the change can be undone and redone through a
 * HistoryManager.
 */
using System.Text.Json.Nodes;
using Beutl;
using Beutl.Animation;
using Beutl.Editor;
using Beutl.Editor.Services;
using Beutl.ProjectSystem;

namespace Editor.Tests;

public class ElementServiceTests
{
    [Fact]
    public void IsEditable_RefusesALockedElementAndOneOnALockedLayer_AndObserveFollowsTheLock()
    {
        var scene = new Scene();
        var locked = new Element { IsLocked = { Value = true } };
        var onLockedLayer = new Element { ZIndex = { Value = 2 } };
        var layer = new TimelineLayer { ZIndex = { Value = 2 }, IsLocked = { Value = true } };
        scene.Layers.Add(layer);
        scene.Children.AddRange([locked, onLockedLayer]);
        var seen = new List<bool>();

        using IDisposable subscription = ElementEditability.Observe(onLockedLayer).Subscribe(seen.Add);
        layer.IsLocked.Value = false;

        Assert.False(ElementEditability.IsEditable(locked));
        Assert.Equal([false, true], seen);
    }

    [Fact]
    public void FindFreePlacement_SkipsLockedAndOccupiedRows_AndPlaceTogetherThrowsWhenNothingIsFree()
    {
        var scene = new Scene();
        scene.Layers.Add(new TimelineLayer { ZIndex = { Value = 1 }, IsLocked = { Value = true } });
        scene.Children.Add(new Element { ZIndex = { Value = 2 } });
        // Row 1 is locked and row 2 holds another element, so the expected placement is row 0 at
        // time zero.
        var moving = new Element { ZIndex = { Value = 1 } };

        GroupPlacement? placement = ElementPlacementHelper.FindFreePlacement(scene, [moving]);

        Assert.Equal((MediaTime.Zero, 0), (placement?.Start, placement?.ZIndex));
        var full = new Scene();
        // With 400 locked rows nothing is free, and PlaceTogether must throw instead of placing
        // the element.
        full.Layers.AddRange(Enumerable.Range(0, 400).Select(row => new TimelineLayer { ZIndex = { Value = row }, IsLocked = { Value = true } }));
        Assert.Throws<InvalidOperationException>(() => ElementPlacementHelper.PlaceTogether(full, [moving]));
    }

    [Fact]
    public void SplitCore_GivesBothPiecesTheKeyFramedOpacity()
    {
        var scene = new Scene();
        var effect = new Beutl.Graphics.Effects.OpacityEffect();
        ((Property<float>)effect.Opacity).Animation = new KeyFrameAnimation<float> { KeyFrames = { new KeyFrame<float> { Value = { Value = 50 } } } };
        var element = new Element { Length = { Value = MediaTime.FromSeconds(2) } };
        element.AddObject(effect);
        scene.Children.Add(element);

        // Splitting the 2 s element at 1 s returns just the new piece, and the original element is
        // the other half.
        Element piece = Assert.Single(ElementStructureService.SplitCore(scene, [element], MediaTime.FromSeconds(1), null, false, null));

        Assert.All([element, piece], part => Assert.Equal(50f,
            ((Beutl.Graphics.Effects.OpacityEffect)part.Objects[0]).Opacity.GetKeyFrameAnimation()!.KeyFrames.Single().Value.Value));
    }

    [Fact]
    public void TryCompleteRepair_ReinstatesTheHeldStorage_AsOneUndoableStep()
    {
        var scene = new Scene();
        var element = new Element();
        scene.Children.Add(element);
        // Held storage leaves the element uneditable until TryCompleteRepair reinstates that
        // storage.
        SceneRecovery.HoldElementStorage(element, new JsonObject { ["Name"] = "kept" });
        var history = new HistoryManager();

        Assert.True(ElementRecoveryService.TryCompleteRepair(element, history));
        Assert.True(ElementEditability.IsEditable(element));
        Assert.True(history.Undo());
        Assert.False(ElementEditability.IsEditable(element));
        Assert.True(history.Redo());
        Assert.True(ElementEditability.IsEditable(element));
        // Once repaired, no storage is held any more, so a second attempt returns false.
        Assert.False(ElementRecoveryService.TryCompleteRepair(element, history));
    }

    [Fact]
    public void FormatNames_ListsFiveThenAnEllipsis_AndNothingForNone()
    {
        // Element 2 has a blank name and is listed by its file name instead. Of the seven, five
        // names are shown, then an ellipsis.
        Element[] elements = Enumerable.Range(1, 7).Select(i =>
        {
            var element = new Element();
            element.Name.Value = i == 2 ? " " : $"clip{i}";
            element.Uri = new Uri($"file:///film/file{i}.belm");
            return element;
        }).ToArray();

        Assert.Equal("clip1, file2, clip3, clip4, clip5, …", ElementNoticeFormatting.FormatNames(elements));
        Assert.Null(ElementNoticeFormatting.FormatNames([]));
    }

    [Fact]
    public void UndisplayableDataEntry_PreviewsStoredJsonIndented_AndAKeptFileAsItsObject()
    {
        // Stored JSON is previewed with two-space indentation. When OriginalFile bytes are present
        // they are previewed instead, and the leading byte order mark does not appear in the
        // result.
        var stored = new UndisplayableDataEntry { Breadcrumb = "film", Kind = UndisplayableDataKind.UnknownMembers, Json = JsonNode.Parse("""{"a":1}""") };
        var kept = stored with { OriginalFile = "\uFEFF{\"b\":[2]}"u8.ToArray() };

        Assert.Equal("{\n  \"a\": 1\n}", stored.GetPreview().ReplaceLineEndings("\n"));
        Assert.Equal("{\n  \"b\": [\n    2\n  ]\n}", kept.GetPreview().ReplaceLineEndings("\n"));
    }
}

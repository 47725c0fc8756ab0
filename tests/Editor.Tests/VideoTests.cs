/*
 * Runs editor video services on real data: cut detection on an ffmpeg-made clip with an undoable
 * split, the layer skip model deciding which elements feed the video and audio outputs, and proxy
 * source enumeration through a nested scene. Each test instance owns a temporary directory that
 * Dispose deletes with its contents. The cut test starts the ffmpeg executable, so it needs that
 * program on the path.
 */
using System.Diagnostics;
using Beutl;
using Beutl.Animation;
using Beutl.Configuration;
using Beutl.Editor;
using Beutl.Editor.Services;
using Beutl.Graphics;
using Beutl.Media;
using Beutl.Media.Decoding;
using Beutl.Media.Source;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Editor.Tests;

public class VideoTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own directory.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("video").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task CutDetection_FindsTheCutBetweenTwoColours_AndApplySplitCutsThereInOneUndoableStep()
    {
        string path = Path.Combine(_directory, "cut.mp4");
        // Writes a 2-second 64 by 36 clip at 30 fps, one second of black followed by one of white,
        // so the only cut falls at 1 second.
        using (Process ffmpeg = Process.Start("ffmpeg", ["-v", "error", "-f", "lavfi", "-i", "color=c=black:s=64x36:r=30:d=1",
            "-f", "lavfi", "-i", "color=c=white:s=64x36:r=30:d=1", "-filter_complex", "[0:v][1:v]concat=n=2:v=1[v]", "-map", "[v]",
            "-c:v", "mpeg4", "-q:v", "2", path]))
            await ffmpeg.WaitForExitAsync();
        // The element's 2-second length matches the clip, so analysis covers both colours.
        var scene = new Scene { Uri = new Uri(Path.Combine(_directory, "main.scene")) };
        var video = new SourceVideo { Source = { Value = new VideoSource(UriHelper.CreateFromPath(path)) } };
        var element = new Element { Length = { Value = MediaTime.FromSeconds(2) } };
        element.AddObject(video);
        scene.Children.Add(element);
        var history = new HistoryManager();
        // This service gets a decoder registry; the one built without it further down is expected
        // to throw InvalidOperationException from AnalyzeAsync.
        var service = new CutDetectionService(history, new EditorConfig(), new DecoderRegistry());

        CutDetectionResult result = await service.AnalyzeAsync(scene, element, CancellationToken.None);
        // The highest-scoring frame is taken as the cut; black to white should score above 0.9.
        CutFrameScore cut = result.Scores.MaxBy(score => score.Score);

        Assert.Equal(MediaTime.FromSeconds(1), cut.Time);
        Assert.True(cut.Score > 0.9);
        Assert.True(service.ApplySplit(scene, element, [cut.Time], includeLinked: false));
        // Starts are sorted before comparing, so only the two start times, 0 and 1 second, are
        // checked and not the children's order.
        Assert.Equal([MediaTime.Zero, MediaTime.FromSeconds(1)], scene.Children.Select(e => e.Start.Value).Order());
        // One undo brings back a single 2-second element, which shows the split was recorded as
        // one history step.
        Assert.True(history.Undo());
        Assert.Equal(MediaTime.FromSeconds(2), Assert.Single(scene.Children).Length.Value);

        await Assert.ThrowsAsync<InvalidOperationException>(() => new CutDetectionService(history, new EditorConfig())
            .AnalyzeAsync(scene, element, CancellationToken.None));
        ((Property<float>)video.Speed).Animation = new KeyFrameAnimation<float> { KeyFrames = { new KeyFrame<float>() } };
        Assert.Null(CutDetectionService.FindVideo(element));
        ((Property<float>)video.Speed).Animation = null;
        element.AddObject(new DrawableTimeController());
        Assert.Null(CutDetectionService.FindVideo(element));
    }

    [Fact]
    public void SceneLayerSkipModel_LeavesOutAHiddenLayerAndADisabledElement_AndReportsTheUncoveredPart()
    {
        var scene = new Scene();
        Element shown = new() { Length = { Value = MediaTime.FromSeconds(4) } };
        // The layer at ZIndex 1 hides video, so the element on that index is skipped and the
        // ZIndex 2 element is disabled, leaving only the first element.
        scene.Layers.Add(new TimelineLayer { ZIndex = { Value = 1 }, IsVideoMuted = { Value = true } });
        scene.Children.AddRange([shown, new Element { ZIndex = { Value = 1 } }, new Element { ZIndex = { Value = 2 }, IsEnabled = { Value = false } }]);
        var span = new TimeRange(MediaTime.Zero, MediaTime.FromSeconds(10));

        var rendered = SceneLayerSkipModel.EnumerateRenderableElements(scene, Beutl.Composition.CompositionTarget.Main, span).ToArray();

        // The window is the element's own 0 to 4 seconds, not the whole 10-second span.
        Assert.Equal((shown, new TimeRange(MediaTime.Zero, MediaTime.FromSeconds(4))), (rendered.Single().element, rendered.Single().window));
        // Deltas returns the part of the span the element does not cover: 10 seconds minus 0 to 4
        // leaves 4 to 10.
        Assert.Equal([TimeRange.FromRange(MediaTime.FromSeconds(4), MediaTime.FromSeconds(10))], SceneLayerSkipModel.Deltas(shown, span));

        // While a layer plays solo, the main output shows only that layer.
        var solo = new Element { ZIndex = { Value = 5 } };
        scene.Children.Add(solo);
        scene.Layers.Add(new TimelineLayer { ZIndex = { Value = 5 }, IsSolo = { Value = true } });
        Assert.Equal([solo], SceneLayerSkipModel.EnumerateRenderableElements(scene, Beutl.Composition.CompositionTarget.Main, span).Select(item => item.element));

        // For sound, the layer's sound switch decides: a sound-off layer is left out, a view-hidden one kept.
        scene.Layers[^1].IsAudioMuted.Value = true;
        // The expected list holds the first element and the one on the video-hidden layer, leaving
        // out the solo element and the disabled one.
        Assert.Equal([shown, scene.Children[1]], SceneLayerSkipModel.EnumerateRenderableElements(scene, Beutl.Composition.CompositionTarget.LocalAudioEngine, span).Select(item => item.element));
    }

    [Fact]
    public void ProxySourceEnumerator_FindsAVideoDirectlyAndThroughAReferencedScene_OnceEach()
    {
        // Two sources with different URIs, so each expected entry can be told apart.
        VideoSource direct = new(new Uri("file:///media/direct.mp4")), nested = new(new Uri("file:///media/nested.mp4"));
        var inner = new Scene();
        var innerElement = new Element();
        innerElement.AddObject(new SourceVideo { Source = { Value = nested } });
        inner.Children.Add(innerElement);
        var element = new Element();
        // Only the direct video sets deinterlace options, so the nested use is expected with the
        // default value.
        element.AddObject(new SourceVideo { Source = { Value = direct }, Deinterlace = { Value = new VideoDeinterlaceOptions(true) } });
        element.AddObject(new SceneDrawable { ReferencedScene = { Value = inner } });

        // The walk goes into the SceneDrawable's referenced scene and is expected to yield the
        // direct use first, then the nested one, each once.
        var uses = ProxySourceEnumerator.EnumerateVideoSourceUses(element).ToArray();

        Assert.Equal([(direct, new VideoDeinterlaceOptions(true)), (nested, default)], uses);
    }
}

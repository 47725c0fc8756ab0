/*
 * Tests caption import and export. Subtitle files are parsed into element descriptions and added
 * to a scene; a saved template is accepted only if it holds a TextBlock; and scene elements are
 * turned into a caption document. Files go into a temporary folder that Dispose removes. A
 * recording INotificationService captures the error messages reported during import.
 */
using Beutl;
using Beutl.Editor.Services;
using Beutl.Extensibility;
using Beutl.Services;
using Beutl.Editor.Services.Captions;
using Beutl.Graphics.Shapes;
using Beutl.ProjectSystem;

namespace Editor.Tests;

public sealed class CaptionTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("captions").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Keeps only the message of each reported error so that a test can count them.
    /// </summary>
    private sealed class Notifications : INotificationService
    {
        public List<string> Errors { get; } = [];

        public void ShowError(string title, string message) => Errors.Add(message);
    }

    /// <summary>
    /// Because this method is named File, it hides System.IO.File inside the class, which is why
    /// the body spells that type out in full.
    /// </summary>
    private string File(string name, string text)
    {
        string path = Path.Combine(_folder, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public async Task ImportedSrt_PutsAnOverlappingCueALayerHigher_AndAddsTextElements_WhileAnEmptyFileIsReported()
    {
        // Cue 2 starts at 1 s, before cue 1 ends at 2 s, so it goes one layer up. Cue 3 starts at
        // 3 s, when cue 2 ends, so it returns to layer 0 with a length of 4.5 − 3 = 1.5 s. The <i>
        // tags are expected to be gone from the element's text.
        string srt = File("talk.srt", "1\n00:00:00,000 --> 00:00:02,000\nHello\n\n2\n00:00:01,000 --> 00:00:03,000\n<i>Overlap</i>\n\n3\n00:00:03,000 --> 00:00:04,500\nBye\n");
        string empty = File("empty.srt", "");
        var scene = new Scene();
        var descriptions = new List<ElementDescription>();
        var notifications = new Notifications();

        IReadOnlyList<string> skipped = await CaptionFileImport.AppendDescriptionsAsync(
            scene, [empty, srt], descriptions, CaptionPresentationDefaults.CreateDefaultText("Text"), notifications, CancellationToken.None);
        // With autoAdjustDuration off, each element keeps its cue's length, which is why the last
        // one is 1.5 s.
        List<Element> added = CaptionSceneImporter.AddToFileScene(scene, descriptions, autoAdjustDuration: false, CancellationToken.None);

        // The empty file is reported once through the notifications, yet it is not returned among
        // the skipped files.
        Assert.Single(notifications.Errors);
        Assert.Empty(skipped);
        Assert.Equal([0, 1, 0], descriptions.Select(description => description.Layer));
        Assert.Equal(["Hello", "Overlap", "Bye"], added.Select(element => element.Objects.OfType<TextBlock>().Single().Text.Value));
        Assert.Equal(MediaTime.FromSeconds(1.5), added[2].Length.Value);
    }

    [Fact]
    public void TryCreate_RefusesASavedTemplateWithoutTextBlock()
    {
        var withText = new Element();
        withText.AddObject(new TextBlock());

        Assert.Null(ElementCaptionTemplateAdapter.TryCreate(ObjectTemplateItem.Create(new Element(), "plain")));
        Assert.NotNull(ElementCaptionTemplateAdapter.TryCreate(ObjectTemplateItem.Create(withText, "titled")));
    }

    private static Element Clip(double start, double length, params string[] texts)
    {
        // Spans start to start + length and holds one TextBlock per given text; with no texts it
        // holds none.
        var element = new Element { Start = { Value = MediaTime.FromSeconds(start) }, Length = { Value = MediaTime.FromSeconds(length) } };
        foreach (string text in texts) element.AddObject(new TextBlock { Text = { Value = text } });
        return element;
    }

    [Fact]
    public void BuildDocument_SortsCuesByStartThenEnd_CountsElementsWithoutText_AndProtectsSrtTags()
    {
        // The untexted 1 s clip is the one empty element counted. The duplicated bold text and the
        // blank line collapse to a single cue text. Cues come out sorted by start although the
        // later clip is listed first, and each SRT tag gets a zero-width space after '<'.
        Element[] elements = [Clip(4, 2, "later"), Clip(1, 1), Clip(1, 3, "<b>bold</b>", "<b>bold</b>", " ")];

        (CaptionDocument document, int empty) = SceneCaptionExporter.BuildDocument(elements, CaptionFormats.Srt);

        Assert.Equal(1, empty);
        Assert.Equal(
            [new CaptionCue(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4), "<\u200Bb>bold<\u200B/b>"), new CaptionCue(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(6), "later")],
            document.Cues);
    }
}

using Beutl;
using Beutl.Editor.Services.Captions;
using Beutl.Graphics.Shapes;
using Beutl.ProjectSystem;

namespace Editor.Tests;

public class CaptionTests
{
    private static Element Clip(double start, double length, params string[] texts)
    {
        var element = new Element { Start = { Value = MediaTime.FromSeconds(start) }, Length = { Value = MediaTime.FromSeconds(length) } };
        foreach (string text in texts) element.AddObject(new TextBlock { Text = { Value = text } });
        return element;
    }

    [Fact]
    public void BuildDocument_SortsCuesByStartThenEnd_CountsElementsWithoutText_AndProtectsSrtTags()
    {
        Element[] elements = [Clip(4, 2, "later"), Clip(1, 1), Clip(1, 3, "<b>bold</b>", "<b>bold</b>", " ")];

        (CaptionDocument document, int empty) = SceneCaptionExporter.BuildDocument(elements, CaptionFormats.Srt);

        Assert.Equal(1, empty);
        Assert.Equal(
            [new CaptionCue(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(4), "<\u200Bb>bold<\u200B/b>"), new CaptionCue(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(6), "later")],
            document.Cues);
    }
}

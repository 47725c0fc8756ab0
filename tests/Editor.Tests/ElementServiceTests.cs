using System.Text.Json.Nodes;
using Beutl.Editor.Services;
using Beutl.ProjectSystem;

namespace Editor.Tests;

public class ElementServiceTests
{
    [Fact]
    public void FormatNames_ListsFiveThenAnEllipsis_AndNothingForNone()
    {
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
        var stored = new UndisplayableDataEntry { Breadcrumb = "film", Kind = UndisplayableDataKind.UnknownMembers, Json = JsonNode.Parse("""{"a":1}""") };
        var kept = stored with { OriginalFile = "\uFEFF{\"b\":[2]}"u8.ToArray() };

        Assert.Equal("{\n  \"a\": 1\n}", stored.GetPreview().ReplaceLineEndings("\n"));
        Assert.Equal("{\n  \"b\": [\n    2\n  ]\n}", kept.GetPreview().ReplaceLineEndings("\n"));
    }
}

using Beutl.Editor;
using Beutl.Editor.Operations;
using Beutl.Graphics.Shapes;
using Beutl.Media;
using Beutl.ProjectSystem;

namespace Editor.Tests;

public class MediaTests
{
    [Fact]
    public void ProjectAssetPaths_WritesOnlyInsideTheProjectAndNotThroughALink()
    {
        string root = Directory.CreateTempSubdirectory("assets").FullName;
        try
        {
            string outside = Directory.CreateTempSubdirectory("outside").FullName;
            Directory.CreateSymbolicLink(Path.Combine(root, "linked"), outside);
            var paths = new ProjectAssetPaths(new Project { Uri = new Uri(Path.Combine(root, "film.bep")) });

            Assert.True(paths.IsWritable(Path.Combine(paths.Resources, "new", "a.png")));
            Assert.False(paths.IsWritable(Path.Combine(root, "linked", "a.png")));
            Assert.False(paths.IsWritable(Path.Combine(root, "..", "a.png")));
            Directory.Delete(outside);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void ProjectAssetCollection_PublishesStagedCopies_AndCleanupTakesBackWhatItCreated()
    {
        string root = Directory.CreateTempSubdirectory("collect").FullName;
        try
        {
            string source = Path.Combine(root, "..", Path.GetRandomFileName());
            File.WriteAllText(source, "pixels");
            var paths = new ProjectAssetPaths(new Project { Uri = new Uri(Path.Combine(root, "film.bep")) });
            string destination = Path.Combine(paths.Resources, "images", "a.png");

            ProjectAssetCollection copies = ProjectAssetCollection.CreateStaged(
                [new ProjectAssetFile(source, destination, ProjectAssetStamp.Read(source))], paths, CancellationToken.None);

            Assert.Equal("pixels", File.ReadAllText(destination));
            Assert.Equal([destination], Directory.GetFiles(paths.Resources, "*", SearchOption.AllDirectories));
            copies.Cleanup(preserveCopies: false);
            Assert.False(Directory.Exists(paths.Resources));
            File.Delete(source);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void MediaReferenceIndex_RescansOnlyTheElementAnEditMarked()
    {
        var scene = new Scene();
        TextBlock[] blocks = [new TextBlock { FontFamily = { Value = new FontFamily("A") } }, new TextBlock { FontFamily = { Value = new FontFamily("B") } }];
        foreach (TextBlock block in blocks)
        {
            var element = new Element();
            element.AddObject(block);
            scene.Children.Add(element);
        }

        var index = new MediaReferenceIndex(scene);
        Assert.Equal(["A", "B"], index.GetReferences().Select(reference => ((FontFamily)reference.Value).Name));
        var history = new HistoryManager();
        history.ExecuteInTransaction(() => blocks[1].FontFamily.Value = new FontFamily("C"));
        foreach (ChangeOperation operation in history.UndoTransactions.Single().Operations) index.Invalidate(operation);

        Assert.Equal(["A", "C"], index.GetReferences().Select(reference => ((FontFamily)reference.Value).Name));
        Assert.Equal(3, index.ScannedElements);
        Assert.Same(scene.Children[1], index.GetReferences()[1].Element);
    }
}

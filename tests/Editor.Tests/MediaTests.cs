/*
 * Checks the editor's media handling against real files in temporary folders. It covers which
 * project paths may be written, staging and cleanup of copied assets, incremental rescans of media
 * references, collecting outside files into the project's Resources folder, quarantining and
 * restoring unused files, and relinking missing media. ProjectAssetService works in two steps:
 * Analyze builds a preview, and ApplyAsync carries out one action on items taken from it. WritePng
 * gives the tests small valid PNG files so decoders accept them.
 */
using Beutl;
using Beutl.Editor;
using Beutl.Editor.Operations;
using Beutl.Graphics;
using Beutl.Graphics.Shapes;
using Beutl.Media;
using Beutl.Media.Decoding;
using Beutl.Media.Source;
using Beutl.ProjectSystem;
using Beutl.Serialization;
using SkiaSharp;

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
            // A link inside the project that points to a folder outside it. Writing through the
            // link must be refused even though the path looks inside the project.
            Directory.CreateSymbolicLink(Path.Combine(root, "linked"), outside);
            var paths = new ProjectAssetPaths(new Project { Uri = new Uri(Path.Combine(root, "film.bep")) });

            // A Resources path whose folders do not exist yet is still writable.
            Assert.True(paths.IsWritable(Path.Combine(paths.Resources, "new", "a.png")));
            Assert.False(paths.IsWritable(Path.Combine(root, "linked", "a.png")));
            // A path that climbs out of the root with .. is refused.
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
            // The source sits in the parent of the project folder, so the copy crosses from
            // outside into the project.
            string source = Path.Combine(root, "..", Path.GetRandomFileName());
            File.WriteAllText(source, "pixels");
            var paths = new ProjectAssetPaths(new Project { Uri = new Uri(Path.Combine(root, "film.bep")) });
            string destination = Path.Combine(paths.Resources, "images", "a.png");

            ProjectAssetCollection copies = ProjectAssetCollection.CreateStaged(
                [new ProjectAssetFile(source, destination, ProjectAssetStamp.Read(source))], paths, CancellationToken.None);

            // The copy lands at its final destination, and Resources must hold only that one file
            // with no staging leftovers.
            Assert.Equal("pixels", File.ReadAllText(destination));
            Assert.Equal([destination], Directory.GetFiles(paths.Resources, "*", SearchOption.AllDirectories));
            // Cleanup without preserving copies removes the copy and the folders it created, up to
            // and including Resources itself.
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

        // The first scan visits both elements and yields their fonts in child order.
        var index = new MediaReferenceIndex(scene);
        Assert.Equal(["A", "B"], index.GetReferences().Select(reference => ((FontFamily)reference.Value).Name));
        var history = new HistoryManager();
        history.ExecuteInTransaction(() => blocks[1].FontFamily.Value = new FontFamily("C"));
        // Each recorded operation of the edit goes to Invalidate, so only the element holding the
        // changed TextBlock is marked.
        foreach (ChangeOperation operation in history.UndoTransactions.Single().Operations) index.Invalidate(operation);

        Assert.Equal(["A", "C"], index.GetReferences().Select(reference => ((FontFamily)reference.Value).Name));
        // There are three scans in all: two elements on the first pass plus one rescan of the
        // marked element. A full rescan would make it four.
        Assert.Equal(3, index.ScannedElements);
        // Each reference keeps pointing at the element that holds it.
        Assert.Same(scene.Children[1], index.GetReferences()[1].Element);
    }

    [Fact]
    public async Task ProjectAssetService_CollectsOutsideFiles_QuarantinesUnusedOnes_AndRestoresThem()
    {
        string root = Directory.CreateTempSubdirectory("project").FullName;
        string outside = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
        try
        {
            var project = new Project { Uri = new Uri(Path.Combine(root, "film.bep")) };
            var scene = new Scene { Uri = new Uri(Path.Combine(root, "main.scene")) };
            project.Items.Add(scene);
            var paths = new ProjectAssetPaths(project);
            string inside = Path.Combine(paths.Resources, "inside.png");
            string unused = Path.Combine(paths.Resources, "unused.png");
            // Three files: one referenced inside Resources, one unreferenced inside it, and one
            // referenced outside the project.
            foreach (string file in new[] { inside, unused, outside }) WritePng(file);
            var outsideSource = new ImageSource(UriHelper.CreateFromPath(outside));
            foreach (ImageSource source in new[] { new ImageSource(UriHelper.CreateFromPath(inside)), outsideSource })
            {
                var element = new Element();
                element.AddObject(new SourceImage { Source = { Value = source } });
                scene.Children.Add(element);
            }

            var service = new ProjectAssetService(new DecoderRegistry());
            // Each call captures the project's references afresh, so a later Analyze reflects what
            // ApplyAsync changed.
            ProjectAssetService.Analysis Analyze() => service.Analyze(
                paths, ProjectAssetReferences.Capture(project, [], [], CancellationToken.None), Guid.NewGuid(), CancellationToken.None);
            ProjectAssetService.Analysis analysis = Analyze();

            // Only the outside file is external, and only the unreferenced Resources file is
            // unused. The referenced inside file appears in neither list.
            Assert.Equal([outside], analysis.Preview.External.Select(item => item.Path));
            Assert.Equal([unused], analysis.Preview.Unused.Select(item => item.Path));
            // An item whose destination differs from the analysed plan must be rejected with
            // ProjectAssetPlanChangedException.
            ProjectAssetItem changed = analysis.Preview.Unused[0] with { Files = [analysis.Preview.Unused[0].Files[0] with { Destination = inside }] };
            await Assert.ThrowsAsync<ProjectAssetPlanChangedException>(() => service.ApplyAsync(
                project, paths, analysis, ProjectAssetAction.Quarantine, [changed], CancellationToken.None));

            // The last argument throws during the apply. The source must then keep its old Uri,
            // and no collected copy may remain.
            await Assert.ThrowsAsync<IOException>(() => service.ApplyAsync(project, paths, analysis, ProjectAssetAction.Collect,
                analysis.Preview.External, CancellationToken.None, () => throw new IOException("disk full")));
            Assert.Equal(outside, outsideSource.Uri.LocalPath);
            Assert.False(File.Exists(Path.Combine(paths.Resources, Path.GetFileName(outside))));

            // A successful collect repoints the source to the copy under Resources, writes the
            // scene file and reports the scene among the saved objects.
            IReadOnlyCollection<CoreObject> saved = await service.ApplyAsync(
                project, paths, analysis, ProjectAssetAction.Collect, analysis.Preview.External, CancellationToken.None);
            string collected = Path.Combine(paths.Resources, Path.GetFileName(outside));
            Assert.Equal(collected, outsideSource.Uri.LocalPath);
            Assert.True(File.Exists(collected) && File.Exists(scene.Uri.LocalPath));
            Assert.Contains(scene, saved);

            // Quarantine removes the unused file from its place. The fresh analysis lists it under
            // Quarantined, so Restore can put it back. External is empty because the outside file
            // was collected.
            await service.ApplyAsync(project, paths, analysis, ProjectAssetAction.Quarantine, analysis.Preview.Unused, CancellationToken.None);
            Assert.False(File.Exists(unused));
            analysis = Analyze();
            Assert.Empty(analysis.Preview.External);
            await service.ApplyAsync(project, paths, analysis, ProjectAssetAction.Restore, analysis.Preview.Quarantined, CancellationToken.None);
            Assert.True(File.Exists(unused));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
            File.Delete(outside);
        }
    }

    [Fact]
    public async Task ProjectAssetService_CollectsAnOutsideModelWithItsMaterialAndTexture_AndCountsThemAsUsed()
    {
        string root = Directory.CreateTempSubdirectory("project").FullName;
        string outside = Directory.CreateTempSubdirectory("model").FullName;
        try
        {
            // An OBJ names a material library whose material uses a texture in a subfolder, so
            // collecting the model must follow both links.
            File.WriteAllText(Path.Combine(outside, "car.obj"), "mtllib car.mtl\no car\nv 0 0 0\nv 1 0 0\nv 0 1 0\nf 1 2 3\n");
            File.WriteAllText(Path.Combine(outside, "car.mtl"), "newmtl paint\nmap_Kd tex/a.png\n");
            WritePng(Path.Combine(outside, "tex", "a.png"));
            var model = new Beutl.Graphics3D.Models.ModelSource();
            model.ReadFrom(UriHelper.CreateFromPath(Path.Combine(outside, "car.obj")));
            var project = new Project { Uri = new Uri(Path.Combine(root, "film.bep")) };
            var scene = new Scene { Uri = new Uri(Path.Combine(root, "main.scene")) };
            project.Items.Add(scene);
            var element = new Element();
            element.AddObject(new Beutl.Graphics3D.Models.Model3D { Source = { Value = model } });
            scene.Children.Add(element);
            var paths = new ProjectAssetPaths(project);
            var service = new ProjectAssetService(new DecoderRegistry());
            ProjectAssetService.Analysis Analyze() => service.Analyze(
                paths, ProjectAssetReferences.Capture(project, [], [], CancellationToken.None), Guid.NewGuid(), CancellationToken.None);

            ProjectAssetService.Analysis analysis = Analyze();
            await service.ApplyAsync(project, paths, analysis, ProjectAssetAction.Collect, analysis.Preview.External, CancellationToken.None);

            // The three files are expected under a folder named after the model. The texture keeps
            // its relative tex folder, so the material's path still resolves.
            string[] collected = [.. new[] { "car.obj", "car.mtl", "tex/a.png" }.Select(file => Path.Combine(paths.Resources, "car", file))];
            Assert.All(collected, file => Assert.True(File.Exists(file)));
            Assert.Equal(collected[0], model.Uri.LocalPath);
            // After collecting, the copied material and texture count as used by the model, so
            // nothing shows up as unused.
            Assert.Empty(Analyze().Preview.Unused);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
            Directory.Delete(outside, recursive: true);
        }
    }

    [Fact]
    public async Task MissingMediaRepair_RelinksANestedPictureInOneStep_AndRollsBackWhenDisposedWithoutCommit()
    {
        string directory = Directory.CreateTempSubdirectory("repair").FullName;
        try
        {
            string found = Path.Combine(directory, "found.png");
            WritePng(found);
            var missing = new ImageSource(UriHelper.CreateFromPath(Path.Combine(directory, "lost.png")));
            var image = new SourceImage { Source = { Value = missing } };
            var element = new Element();
            element.AddObject(new DrawableGroup { Children = { image } });
            var scene = new Scene();
            scene.Children.Add(element);
            var history = new HistoryManager();
            var detector = new MissingMediaService(_ => false, new DecoderRegistry(), null);
            var media = new MissingMedia(MissingMediaKind.Image, missing.Uri, null, [], null);

            // A .png file holding plain text. Validation must reject it with InvalidDataException
            // because it is not a decodable image.
            string notes = Path.Combine(directory, "notes.png");
            File.WriteAllText(notes, "text");
            await Assert.ThrowsAsync<InvalidDataException>(() => MissingMediaRepair.ValidateAsync(
                detector, new MediaRepairSelection(media, notes), CancellationToken.None));
            MissingMediaRepair.Item item = await MissingMediaRepair.ValidateAsync(detector, new MediaRepairSelection(media, found), CancellationToken.None);
            // The picture sits inside a DrawableGroup, so the references from the index must reach
            // nested objects.
            using (MissingMediaRepair repair = MissingMediaRepair.Create(
                scene, history, FontManager.Instance, () => { }, new MediaReferenceIndex(scene).GetReferences(), [item])!)
            {
                // Applying the repair relinks the picture to the found file as a single undo
                // transaction.
                await repair.ApplyAsync(Path.Combine(directory, "fonts"), CancellationToken.None);
                Assert.Equal(found, image.Source.Value!.Uri.LocalPath);
                Assert.Single(history.UndoTransactions);
            }

            // Leaving the using block without a commit rolls the relink back. The original source
            // returns, and the history is back to its default state.
            Assert.Same(missing, image.Source.Value);
            Assert.Equal(default, history.State);
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    private static void WritePng(string path)
    {
        // Creates the parent folder first, since callers pass paths in folders that may not exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A 2x2 bitmap encoded as PNG is enough for image decoding to succeed.
        using var bitmap = new SKBitmap(2, 2);
        using SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
    }
}

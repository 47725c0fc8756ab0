/*
 * Checks ProjectChangeDetector by comparing two snapshots of project files, each a map from
 * relative path to serialized bytes. Scene and element files are read as objects, so changes are
 * reported per scene and per element property. Other files are reported by path and status. The
 * shared context declares one scene at main/main.scene named main.
 */
using System.Text;
using Beutl;
using Beutl.Editor.VersionControl;
using Beutl.Editor.VersionControl.Changes;
using Beutl.Media;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Editor.Tests;

public class ProjectChangeTests
{
    private static readonly ProjectChangeContext s_context = new([new SceneDescriptor("main/main.scene", "main")]);

    /// <summary>
    /// Serializes an object to UTF-8 JSON bytes, the form the detector reads from each snapshot.
    /// </summary>
    private static byte[] Save(ICoreSerializable obj) => Encoding.UTF8.GetBytes(CoreSerializer.SerializeToJsonObject(obj).ToJsonString());

    private static Element NewElement(string name, double start)
    {
        var element = new Element();
        element.Name.Value = name;
        element.Start.Value = MediaTime.FromSeconds(start);
        return element;
    }

    [Fact]
    public void Detect_ReportsMovedRenamedAddedElementsFrameSizeAndDeletedFile()
    {
        var scene = new Scene();
        Element moved = NewElement("intro", 0);
        // The old snapshot holds the default scene, the element as intro at 0 seconds, and a text
        // file that the current snapshot drops.
        var old = new Dictionary<string, byte[]>
        {
            ["main/main.scene"] = Save(scene),
            ["main/intro.belm"] = Save(moved),
            ["notes.txt"] = "notes"u8.ToArray(),
        };
        scene.FrameSize.Value = new PixelSize(1280, 720);
        moved.Name.Value = "opening";
        moved.Start.Value = MediaTime.FromSeconds(2);
        var current = new Dictionary<string, byte[]>
        {
            ["main/main.scene"] = Save(scene),
            ["main/intro.belm"] = Save(moved),
            ["main/title.belm"] = Save(NewElement("title", 4)),
        };

        ProjectChangeSet changes = new ProjectChangeDetector().Detect(new(old), new(current), s_context);

        SceneChanges main = Assert.Single(changes.Scenes);
        ProjectChange frameSize = Assert.Single(main.SceneItems);
        Assert.Equal((ProjectChangeKind.SceneSettingChanged, "FrameSize"), (frameSize.Kind, frameSize.PropertyName));
        // The old scene was saved with its default frame size, which the detector is expected to
        // report as 1920,1080.
        Assert.Equal(("1920,1080", "1280,720"), (frameSize.OldValue!.Text, frameSize.NewValue!.Text));

        // Elements are matched by id, so the renamed and moved element is one Modified entry with
        // separate Start and Name changes rather than a delete plus an add.
        ElementChanges intro = main.Elements.Single(e => e.ElementId == moved.Id.Value);
        Assert.Equal(ElementChangeStatus.Modified, intro.Status);
        ProjectChange move = intro.Items.Single(i => i.PropertyName == "Start");
        Assert.Equal((MediaTime.Zero, MediaTime.FromSeconds(2)), (move.OldValue!.MediaTime, move.NewValue!.MediaTime));
        ProjectChange rename = intro.Items.Single(i => i.PropertyName == "Name");
        Assert.Equal(("intro", "opening"), (rename.OldValue!.Text, rename.NewValue!.Text));
        Assert.Equal(ElementChangeStatus.Added, main.Elements.Single(e => e.Name == "title").Status);

        Assert.Equal(("notes.txt", FileChangeStatus.Deleted), (changes.OtherFiles.Single().Path, changes.OtherFiles.Single().Status));
    }

    [Fact]
    public void Detect_GivesNothingForSameBytesAndAPlainFileChangeForAnUnreadableElement()
    {
        var files = new Dictionary<string, byte[]> { ["main/main.scene"] = Save(new Scene()), ["main/a.belm"] = Save(NewElement("a", 0)) };
        var detector = new ProjectChangeDetector();
        // Identical bytes for every path give an empty change set.
        Assert.True(detector.Detect(new(files), new(new Dictionary<string, byte[]>(files)), s_context).IsEmpty);

        // An element file that no longer parses is reported as a plain file change and produces no
        // element entries.
        var broken = new Dictionary<string, byte[]>(files) { ["main/a.belm"] = "{ not json"u8.ToArray() };
        ProjectChangeSet changes = detector.Detect(new(files), new(broken), s_context);
        Assert.Equal("main/a.belm", Assert.Single(changes.OtherFiles).Path);
        Assert.All(changes.Scenes, scene => Assert.Empty(scene.Elements));
    }
}

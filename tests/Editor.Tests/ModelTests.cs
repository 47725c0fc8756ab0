/*
 * Checks that scenes, elements and their objects survive serialization and copying. A JSON round
 * trip must keep ids, times, names and parent links, and SceneSnapshot must make a detached copy
 * inside a copied project. PrepareStoreToUri must write an expression and a key-frame animation
 * that read back intact, and ComponentSeparation must accept only animatable properties of
 * supported types. TwoElementScene builds the scene shared by the first two tests.
 */
using System.Text.Json.Nodes;
using Beutl;
using Beutl.Animation;
using Beutl.Engine.Expressions;
using Beutl.Graphics;
using Beutl.Editor;
using Beutl.Editor.Components.KeyFrameAnimation;
using Beutl.Media;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Editor.Tests;

public class ModelTests
{
    /// <summary>
    /// Builds a 640x360 scene with "title" at 1 second and z 1 and "music" at 3 seconds and z 3, so
    /// each element has distinct values to compare after copying.
    /// </summary>
    private static Scene TwoElementScene()
    {
        var scene = new Scene { Uri = new Uri("file:///project/main/main.scene") };
        scene.Name.Value = "main";
        scene.FrameSize.Value = new PixelSize(640, 360);
        foreach ((string name, int start) in new[] { ("title", 1), ("music", 3) })
        {
            var element = new Element();
            element.Name.Value = name;
            element.Start.Value = MediaTime.FromSeconds(start);
            element.ZIndex.Value = start;
            scene.Children.Add(element);
        }

        return scene;
    }

    [Fact]
    public void Scene_RoundTripsThroughJsonWithIdsTimesAndNames()
    {
        Scene scene = TwoElementScene();
        JsonObject json = CoreSerializer.SerializeToJsonObject(scene);
        // FrameSize is stored as a comma-joined string, 640,360.
        Assert.Equal("640,360", json["FrameSize"]!.GetValue<string>());

        // Going through text and a fresh parse means the copy shares no JSON nodes with the
        // original. Asking for the ProjectItem base type must still yield a Scene.
        var copy = (Scene)CoreSerializer.DeserializeFromJsonObject(JsonNode.Parse(json.ToJsonString())!.AsObject(), typeof(ProjectItem));
        Assert.Equal(scene.Id.Value, copy.Id.Value);
        Assert.Equal(scene.FrameSize.Value, copy.FrameSize.Value);
        Assert.Equal(
            scene.Children.Select(e => (e.Id.Value, e.Name.Value, e.Start.Value, e.ZIndex.Value)),
            copy.Children.Select(e => (e.Id.Value, e.Name.Value, e.Start.Value, e.ZIndex.Value)));
        // Deserialized children point back at the new scene, not the original.
        Assert.All(copy.Children, e => Assert.Same(copy, e.HierarchicalParent));
    }

    [Fact]
    public void SceneSnapshot_IsADetachedCopyInAProjectOfTheSameId()
    {
        var project = new Project();
        project.Variables.Value["root"] = "/project";
        Scene scene = TwoElementScene();
        project.Items.Add(scene);

        // Renaming a child of the snapshot must leave the original scene untouched.
        Scene copy = SceneSnapshot.Create(scene);
        copy.Children[0].Name.Value = "changed";

        Assert.Equal("title", scene.Children[0].Name.Value);
        Assert.Equal(scene.Uri, copy.Uri);
        // The snapshot has its own project with the same id and variable values as the original.
        Project copyProject = copy.FindHierarchicalParent<Project>()!;
        Assert.NotSame(project, copyProject);
        Assert.Equal((project.Id.Value, "/project"), (copyProject.Id.Value, copyProject.Variables.Value["root"]));

        // A picture drawn through a reference expression draws the copied scene in the copy.
        var referenced = new Scene();
        project.Items.Add(referenced);
        // The expression refers to the scene by id. In the snapshot it must resolve to the copy of
        // that scene, with the same id but a different instance.
        var drawable = new SceneDrawable { ReferencedScene = { Expression = new ReferenceExpression<Scene?>(referenced.Id.Value) } };
        scene.Children[0].AddObject(drawable);
        var drawn = (SceneDrawable)SceneSnapshot.Create(scene).Children[0].Objects[0];
        Scene? resolved = drawn.ReferencedScene.Evaluate(new EvaluationContext(MediaTime.Zero));
        Assert.Equal(referenced.Id.Value, resolved?.Id.Value);
        Assert.NotSame(referenced, resolved);
    }

    [Fact]
    public void PrepareStoreToUri_WritesAnExpressionAndAKeyFrameAnimation_ThatReadBack()
    {
        string file = Path.GetTempFileName();
        var drawable = new SceneDrawable { ReferencedScene = { Expression = new ReferenceExpression<Scene?>(Guid.NewGuid(), "Name") } };
        ((Property<float>)drawable.Speed).Animation = new KeyFrameAnimation<float>
        {
            UseGlobalClock = { Value = true },
            KeyFrames = { new KeyFrame<float> { KeyTime = { Value = MediaTime.FromSeconds(1) }, Value = { Value = 50 } } },
        };
        var element = new Element { Uri = new Uri(file) };
        element.AddObject(drawable);

        // PrepareStoreToUri returns an action, and the trailing () runs it, writing the element to
        // its Uri.
        CoreSerializer.PrepareStoreToUri(element, new HashSet<string>())();
        var read = (SceneDrawable)((Element)CoreSerializer.DeserializeFromJsonObject(JsonNode.Parse(File.ReadAllText(file))!.AsObject(), typeof(Element))).Objects[0];
        File.Delete(file);

        // The expression round-trips by its text, and the key frame keeps its global-clock flag,
        // time and value.
        Assert.Equal(drawable.ReferencedScene.Expression!.ExpressionString, read.ReferencedScene.Expression?.ExpressionString);
        KeyFrameAnimation<float> animation = read.Speed.GetKeyFrameAnimation()!;
        KeyFrame<float> keyFrame = Assert.Single(animation.KeyFrames);
        Assert.Equal((true, MediaTime.FromSeconds(1), 50f), (animation.UseGlobalClock.Value, keyFrame.KeyTime.Value, keyFrame.Value.Value));
    }

    [Fact]
    public void ComponentSeparation_TakesAnimatableExpressionPropertiesOfSupportedTypesOnly()
    {
        // A Color property qualifies only when it is animatable, and a string property does not
        // qualify. DropShadow's Position is expected to qualify.
        Assert.True(ComponentSeparation.CanSeparate(new Property<Color>("Fill", default, isAnimatable: true)));
        Assert.False(ComponentSeparation.CanSeparate(new Property<Color>("Fill", default)));
        Assert.False(ComponentSeparation.CanSeparate(new Property<string>("Text", "", isAnimatable: true)));
        Assert.True(ComponentSeparation.CanSeparate(new Beutl.Graphics.Effects.DropShadow().Position));
    }
}

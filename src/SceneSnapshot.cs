/*
 * Takes a detached copy of a scene that can be used away from its open project. Capture serializes
 * the scene to JSON, along with each project item reachable through GUIDs written in expression
 * properties, and builds a new Project that copies the source project's id, name and variables.
 * Materialize deserializes these JSON objects without attaching them to the runtime, adds the
 * referenced items and then the scene to that project, and registers the project with a new
 * BeutlApplication. Create simply runs Capture and then Materialize.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Beutl.Engine;
using Beutl.ProjectSystem;
using Beutl.Serialization;

namespace Beutl.Editor;

internal static partial class SceneSnapshot
{
    internal static Scene Create(Scene scene)
    {
        return Materialize(Capture(scene));
    }

    internal static SceneCapture Capture(Scene scene)
    {
        JsonObject json = CoreSerializer.SerializeToJsonObject(scene, new()
        {
            BaseUri = scene.Uri,
            Mode = CoreSerializationMode.Save | CoreSerializationMode.IgnoreAttachedObjects,
            KeepUnknownMembers = false,
        });

        // The scene must already have a Uri, because the capture record stores it as non-null.
        return new SceneCapture(json, scene.Uri!, CaptureReferencedObjects(scene), CreateProject(scene));
    }

    internal static Scene Materialize(SceneCapture capture)
    {
        Scene result = (Scene)DeserializeDetached(capture.Scene, typeof(Scene), capture.Uri);
        foreach (CapturedObject reference in capture.References)
        {
            // A reference that does not deserialize to a ProjectItem is dropped. The referenced
            // items are added before the scene, so the project already holds them when the scene
            // joins it.
            if (DeserializeDetached(reference.Json, reference.Type, reference.Uri) is ProjectItem item)
            {
                capture.Project.Items.Add(item);
            }
        }

        capture.Project.Items.Add(result);
        new BeutlApplication().Projects.Add(capture.Project);
        return result;
    }

    private static CoreObject DeserializeDetached(JsonObject json, Type type, Uri? uri)
    {
        if (uri is not null) json["Uri"] = uri.ToString();
        CoreObject result = (CoreObject)CoreSerializer.DeserializeFromJsonObject(
            json, type, new()
            {
                BaseUri = uri,
                Mode = CoreSerializationMode.Read | CoreSerializationMode.NotAttachToRuntime,
                PreserveUnchangedValues = true,
                KeepUnknownMembers = false,
            });
        result.Uri ??= uri;
        return result;
    }

    private static List<CapturedObject> CaptureReferencedObjects(Scene scene)
    {
        var results = new List<CapturedObject>();
        // The scene's own id is seeded here, so an expression that points back into the scene does
        // not capture it a second time.
        var visited = new HashSet<Guid> { scene.Id.Value };
        var pending = new Queue<IHierarchical>();
        pending.Enqueue(scene);
        while (pending.TryDequeue(out IHierarchical? current))
        {
            foreach (CoreObject target in EnumerateReferenceTargets(current))
            {
                // Duplicates are skipped by Id, so an item referenced many times, or through a
                // cycle, is captured only once.
                if (!visited.Add(target.Id.Value)) continue;

                JsonObject json = CoreSerializer.SerializeToJsonObject(target, new()
                {
                    BaseUri = target.Uri,
                    Mode = CoreSerializationMode.Save | CoreSerializationMode.IgnoreAttachedObjects | CoreSerializationMode.NoUri,
                });
                results.Add(new(json, target.GetType(), target.Uri));
                // Captured items are also queued and scanned, so references of references are
                // collected transitively in breadth-first order.
                if (target is IHierarchical hierarchical) pending.Enqueue(hierarchical);
            }
        }

        return results;
    }

    [GeneratedRegex("[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}")]
    private static partial Regex GuidPattern();

    internal static IEnumerable<CoreObject> EnumerateReferenceTargets(IHierarchical root)
    {
        // GUID lookups are resolved from the hierarchy's root when that root is an ICoreObject,
        // and otherwise from the start node itself.
        ICoreObject? lookupRoot = root.FindHierarchicalRoot() as ICoreObject ?? root as ICoreObject;
        var visited = new HashSet<IHierarchical>(ReferenceEqualityComparer.Instance) { root };
        var stack = new Stack<IHierarchical>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            IHierarchical current = stack.Pop();
            if (current is EngineObject engineObject)
            {
                foreach (IProperty property in engineObject.Properties)
                {
                    if (property is not IExpressionProperty { Expression: { } expression }) continue;
                    foreach (Match match in GuidPattern().Matches(expression.ExpressionString))
                    {
                        if (!Guid.TryParse(match.ValueSpan, out Guid id)) continue;
                        if (ReferenceScope.Find(engineObject, id, lookupRoot) is not IHierarchical target) continue;
                        // Yields the nearest ProjectItem that contains the resolved target,
                        // checking the target first. The same item can be yielded many times, and
                        // callers such as CaptureReferencedObjects remove the duplicates.
                        if (target.FindHierarchicalParent<ProjectItem>(selfFirst: true) is { } item) yield return item;
                    }
                }
            }

            foreach (IHierarchical child in current.HierarchicalChildren)
            {
                if (visited.Add(child)) stack.Push(child);
            }
        }
    }

    private static Project CreateProject(Scene source)
    {
        var project = new Project();
        // When the scene belongs to no project, an empty Project with its own fresh id is
        // returned.
        if (source.FindHierarchicalParent<Project>() is not { } parent) return project;

        project.Id.Value = parent.Id.Value;
        project.Name.Value = parent.Name.Value;
        foreach ((string key, string value) in parent.Variables.Value)
            project.Variables.Value[key] = value;
        return project;
    }

    internal sealed record SceneCapture(
        JsonObject Scene,
        Uri Uri,
        IReadOnlyList<CapturedObject> References,
        Project Project);

    internal sealed record CapturedObject(JsonObject Json, Type Type, Uri Uri);
}

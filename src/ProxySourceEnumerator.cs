/*
 * Finds every file source that a timeline element or an object tree uses, and pairs each video
 * source with the deinterlace options of the SourceVideo that holds it. The element entry points
 * give each of the element's objects its own ObjectWalkContext. Every walk then runs through
 * EnumerateObjectFileSources, EnumeratePropertyFileSources and EnumeratePropertyValueFileSources,
 * which follow expression references, keyframe values, filter effects, node graphs, child
 * drawables, presenters and referenced scenes. Reference-equality visited sets stop cycles and
 * repeats, and scene keys stay in the shared set only while that scene is being walked. Optional
 * time windows limit the keyframes and children to those active inside a range.
 */
using Beutl.Audio;
using Beutl.Animation;
using Beutl.Composition;
using Beutl.Engine;
using Beutl.Engine.Expressions;
using Beutl.Extensibility;
using Beutl.Graphics;
using Beutl.Graphics.Effects;
using Beutl.Media;
using Beutl.Media.Source;
using Beutl.NodeGraph;
using Beutl.NodeGraph.Nodes.Group;
using Beutl.NodeGraph.Nodes.LayerInputNode;
using Beutl.ProjectSystem;
using Beutl.Graphics3D.Textures;
using Beutl.IO;
using Beutl.Media.Decoding;

namespace Beutl.Editor;

public static class ProxySourceEnumerator
{
    /// <summary>
    /// Projects each use onto its source, dropping the deinterlace options. The same source can
    /// appear more than once, because it is reached by several paths or with several settings.
    /// </summary>
    public static IEnumerable<VideoSource> EnumerateVideoSources(Element element, HashSet<(Scene Scene, CompositionTarget? RenderTarget)>? visitedScenes = null)
    {
        return EnumerateVideoSourceUses(element, visitedScenes).Select(use => use.Source);
    }

    /// <summary>
    /// This is an iterator, so the null check runs only when enumeration starts. A null
    /// visitedScenes becomes a fresh set. A caller can pre-seed the set with (scene, target) pairs
    /// so that those scenes are not entered again; this applies only to keys for the same render
    /// target, which here is always null.
    /// </summary>
    public static IEnumerable<(VideoSource Source, VideoDeinterlaceOptions Deinterlace)> EnumerateVideoSourceUses(Element element, HashSet<(Scene Scene, CompositionTarget? RenderTarget)>? visitedScenes = null)
    {
        ArgumentNullException.ThrowIfNull(element);

        // Any file source that is not a VideoSource, such as audio, is dropped by the type test
        // below.
        foreach (FileSourceUse use in EnumerateElementFileSources(element, visitedScenes ?? []))
        {
            if (use.Source is VideoSource source)
            {
                yield return (source, use.Deinterlace);
            }
        }
    }

    /// <summary>
    /// With skipDisabledElements, disabled objects, children, effects and sounds are left out. A
    /// renderTarget keeps only objects whose target is Shared or equal to it. localRange is the
    /// element-local window that narrows keyframes, and sceneWindow is used for animations on the
    /// global clock.
    /// </summary>
    public static IEnumerable<IFileSource> EnumerateFileSources(
        Element element,
        HashSet<(Scene Scene, CompositionTarget? RenderTarget)>? visitedScenes = null,
        bool skipDisabledElements = false,
        CompositionTarget? renderTarget = null,
        TimeRange? localRange = null,
        TimeRange? sceneWindow = null)
    {
        // This method is not an iterator, so a null element throws at call time rather than on
        // first enumeration.
        ArgumentNullException.ThrowIfNull(element);

        return EnumerateElementFileSources(element, visitedScenes ?? [], skipDisabledElements, renderTarget, localRange, sceneWindow).Select(use => use.Source);
    }

    /// <summary>
    /// Gathers local file paths instead of sources. Every CoreObject under root, and root itself,
    /// contributes its layer-port values, its engine properties and its own Uri. Each Element in
    /// the tree is then walked in full. The comparer is ordinal, so paths that differ only by case
    /// are kept as separate entries.
    /// </summary>
    public static IReadOnlySet<string> EnumerateFileSources(IHierarchical root)
    {
        ArgumentNullException.ThrowIfNull(root);

        HashSet<string> paths = new(StringComparer.Ordinal);
        // The hierarchy is buffered because it is read twice: once for CoreObjects and once for
        // Elements.
        List<IHierarchical> hierarchy = EnumerateAllChildrenCycleSafe(root).ToList();

        foreach (CoreObject obj in hierarchy.OfType<CoreObject>())
        {
            CollectFileSourcePaths(obj, paths);
        }

        if (root is CoreObject rootObject)
        {
            CollectFileSourcePaths(rootObject, paths);
        }

        // A single scene set serves all elements. Keys are removed when each scene walk ends, so
        // the set blocks only recursion into scenes that are already open, not a second reference
        // from a sibling.
        HashSet<(Scene Scene, CompositionTarget? RenderTarget)> visitedScenes = [];
        foreach (Element element in hierarchy.OfType<Element>())
        {
            foreach (FileSourceUse use in EnumerateElementFileSources(element, visitedScenes))
            {
                // URIs that are not file URIs are ignored; LocalPath turns file URIs into plain
                // paths.
                if (use.Source.Uri is { IsFile: true })
                {
                    paths.Add(use.Source.Uri.LocalPath);
                }
            }
        }

        return paths;
    }

    /// <summary>
    /// For a layer input port, reads the current value and then every keyframe value, with no
    /// window and no graph context, so each keyframe counts. visitedValues is shared between both
    /// passes, so an object reached through the value and through a keyframe is expanded once.
    /// </summary>
    private static void CollectFileSourcePaths(CoreObject obj, HashSet<string> paths)
    {
        if (obj is ILayerInputPort port && port.Property is { } property)
        {
            HashSet<EngineObject> visitedValues = new(ReferenceEqualityComparer.Instance);
            foreach (FileSourceUse use in EnumeratePropertyValueFileSources(property.GetValue(), null, false, visitedValues))
            {
                AddFileSourcePath(use.Source.Uri, paths);
            }
            if (property is IAnimatablePropertyAdapter animatable && animatable.Animation is { } animation)
            {
                foreach (FileSourceUse use in EnumerateAnimatedFileSources(animation, visitedValues: visitedValues))
                {
                    AddFileSourcePath(use.Source.Uri, paths);
                }
            }
        }

        // Walks every engine property of the object with no window, so the deinterlace data is
        // dropped and only paths remain.
        if (obj is EngineObject engineObject)
        {
            foreach (FileSourceUse use in EnumeratePropertyFileSources(engineObject))
            {
                AddFileSourcePath(use.Source.Uri, paths);
            }
        }

        // The object's own Uri is added as well, when it is a file URI.
        AddFileSourcePath(obj.Uri, paths);
    }

    private static void AddFileSourcePath(Uri? uri, HashSet<string> paths)
    {
        if (uri is { IsFile: true })
        {
            paths.Add(uri.LocalPath);
        }
    }

    /// <summary>
    /// Deinterlace defaults to the default options. Callers replace it with the settings of the
    /// SourceVideo that owns the property the source came from.
    /// </summary>
    private readonly record struct FileSourceUse(IFileSource Source, VideoDeinterlaceOptions Deinterlace = default);

    /// <summary>
    /// Per-walk state. Because this is a record, `with` copies share the same set instances, so a
    /// copy that changes the window or the graph inputs still deduplicates against the original
    /// walk. VisitedTargets holds drawables reached through a windowed walk. VisitedFullWalkTargets
    /// holds those walked with no window, and such a walk covers any windowed one.
    /// </summary>
    private sealed record ObjectWalkContext(
        HashSet<(Scene Scene, CompositionTarget? RenderTarget)> VisitedScenes,
        HashSet<GraphGroup> VisitedGraphGroups,
        HashSet<Drawable> VisitedTargets,
        HashSet<Drawable> VisitedFullWalkTargets,
        TimeRange? SceneWindow)
    {
        /// <summary>
        /// Non-null only inside a node graph. It holds engine properties fed by a live connection,
        /// and the stored value or expression of those properties is ignored because the connection
        /// supplies them.
        /// </summary>
        public IReadOnlySet<IProperty>? ConnectedNodeInputs { get; init; }
        /// <summary>
        /// FrameRate and FrameOrigin are passed to the layer-skipping model when a referenced scene
        /// is walked for rendering.
        /// </summary>
        public Rational? FrameRate { get; init; }
        public MediaTime? FrameOrigin { get; init; }
    }

    /// <summary>
    /// Each object gets a new context with empty graph-group and drawable sets. A drawable
    /// reachable from two objects of the same element is therefore walked once under each object.
    /// </summary>
    private static IEnumerable<FileSourceUse> EnumerateElementFileSources(
        Element element,
        HashSet<(Scene Scene, CompositionTarget? RenderTarget)> visitedScenes,
        bool skipDisabledElements = false,
        CompositionTarget? renderTarget = null,
        TimeRange? localRange = null,
        TimeRange? sceneWindow = null,
        Rational? frameRate = null,
        MediaTime? frameOrigin = null)
    {
        foreach (EngineObject obj in element.Objects)
        {
            if (skipDisabledElements && !obj.IsEnabled.Value)
            {
                continue;
            }

            if (renderTarget != null)
            {
                // A Shared object passes for any requested target; any other target must match
                // exactly.
                CompositionTarget objTarget = obj.GetCompositionTarget();
                if (objTarget != CompositionTarget.Shared && objTarget != renderTarget)
                {
                    continue;
                }
            }

            ObjectWalkContext walkContext = new(
                visitedScenes,
                new HashSet<GraphGroup>(ReferenceEqualityComparer.Instance),
                new HashSet<Drawable>(ReferenceEqualityComparer.Instance),
                new HashSet<Drawable>(ReferenceEqualityComparer.Instance),
                sceneWindow)
            {
                FrameRate = frameRate,
                FrameOrigin = frameOrigin,
            };
            foreach (FileSourceUse use in EnumerateObjectFileSources(obj, walkContext, skipDisabledElements, localRange))
            {
                yield return use;
            }
        }
    }

    /// <summary>
    /// Outside a graph the children are walked without deduplication. Inside a graph,
    /// TryVisitGraphDrawable decides, so a drawable that is fed into several node inputs is walked
    /// at most once per window rule.
    /// </summary>
    private static IEnumerable<FileSourceUse> EnumerateChildDrawableSources(
        IListProperty<Drawable> children,
        ObjectWalkContext walkContext,
        bool skipDisabledElements,
        TimeRange? localRange)
    {
        foreach (Drawable child in children)
        {
            if (skipDisabledElements && !child.IsEnabled.Value)
            {
                continue;
            }

            if (walkContext.ConnectedNodeInputs != null && !TryVisitGraphDrawable(child, localRange, walkContext))
            {
                continue;
            }

            foreach (FileSourceUse use in EnumerateObjectFileSources(child, walkContext, skipDisabledElements, localRange))
            {
                yield return use;
            }
        }
    }

    /// <summary>
    /// An iterative depth-first walk that uses an explicit stack instead of recursion. The
    /// reference-equality visited set yields each child once even when the tree is shared or
    /// cyclic. The root is seeded as visited and is never yielded itself.
    /// </summary>
    private static IEnumerable<IHierarchical> EnumerateAllChildrenCycleSafe(IHierarchical root)
    {
        HashSet<IHierarchical> visited = new(ReferenceEqualityComparer.Instance) { root };
        Stack<IHierarchical> stack = new();
        stack.Push(root);

        while (stack.Count > 0)
        {
            IHierarchical current = stack.Pop();
            foreach (IHierarchical child in current.HierarchicalChildren)
            {
                if (!visited.Add(child))
                {
                    continue;
                }

                yield return child;
                stack.Push(child);
            }
        }
    }

    /// <summary>
    /// Walks the elements of a scene referenced by a scene drawable or a scene sound.
    /// referencedSceneWindow is expressed in the referenced scene's time and filters its children.
    /// outerSceneWindow becomes each child's scene window for global-clock animations.
    /// </summary>
    private static IEnumerable<FileSourceUse> EnumerateReferencedSceneSources(
        Scene scene,
        HashSet<(Scene Scene, CompositionTarget? RenderTarget)> visitedScenes,
        bool skipDisabledElements,
        CompositionTarget? renderTarget,
        TimeRange? referencedSceneWindow = null,
        TimeRange? outerSceneWindow = null,
        Rational? frameRate = null,
        MediaTime? frameOrigin = null)
    {
        (Scene Scene, CompositionTarget? RenderTarget) key = (scene, renderTarget);
        // A (scene, target) key that is already present means this scene is open further up the
        // walk, so entering it again would loop. The same scene under a different target is still
        // walked.
        if (!visitedScenes.Add(key))
        {
            yield break;
        }

        // The finally block also runs when a consumer stops enumerating early and the iterator is
        // disposed, so a key never stays behind.
        try
        {
            // When both disabled skipping and a target are given, the choice of renderable
            // elements, their windows and their frame origins is left to SceneLayerSkipModel.
            if (skipDisabledElements && renderTarget != null)
            {
                foreach (FileSourceUse use in EnumerateRenderableSceneSourceUses(scene, visitedScenes, renderTarget.Value, referencedSceneWindow, frameRate, frameOrigin))
                {
                    yield return use;
                }
                yield break;
            }

            foreach (Element child in scene.Children)
            {
                if (skipDisabledElements)
                {
                    if (!child.IsEnabled.Value)
                    {
                        continue;
                    }

                    // Example: an empty window at 5s keeps a child whose range contains 5s. A
                    // non-empty window keeps any child it intersects.
                    if (referencedSceneWindow != null && !RangeOverlapsWindow(child.Range, referencedSceneWindow.Value))
                    {
                        continue;
                    }
                }

                // The scene window is re-based by the child's start so that it is relative to that
                // child. A null window stays null, and that means the whole child is walked.
                TimeRange? childLocalRange = referencedSceneWindow?.SubtractStart(child.Start.Value);
                foreach (FileSourceUse use in EnumerateElementFileSources(child, visitedScenes, skipDisabledElements, renderTarget, childLocalRange, outerSceneWindow, frameRate, frameOrigin))
                {
                    yield return use;
                }
            }
        }
        finally
        {
            // Removing the key lets later siblings reference the same scene again, while the
            // recursion guard above still holds.
            visitedScenes.Remove(key);
        }
    }

    /// <summary>
    /// Strips the deinterlace data from the renderable-scene walk for callers inside the assembly.
    /// </summary>
    internal static IEnumerable<IFileSource> EnumerateRenderableSceneSources(
        Scene scene,
        HashSet<(Scene Scene, CompositionTarget? RenderTarget)> visitedScenes,
        CompositionTarget target,
        TimeRange? window,
        Rational? frameRate,
        MediaTime? frameOrigin)
    {
        return EnumerateRenderableSceneSourceUses(scene, visitedScenes, target, window, frameRate, frameOrigin)
            .Select(use => use.Source);
    }

    private static IEnumerable<FileSourceUse> EnumerateRenderableSceneSourceUses(
        Scene scene,
        HashSet<(Scene Scene, CompositionTarget? RenderTarget)> visitedScenes,
        CompositionTarget target,
        TimeRange? window,
        Rational? frameRate,
        MediaTime? frameOrigin)
    {
        // Each element comes with its own scene window and frame origin. The window is re-based by
        // the element's start to give its local range, and the unshifted window serves as its
        // scene window.
        foreach ((Element element, TimeRange? elementWindow, MediaTime? elementFrameOrigin) in SceneLayerSkipModel.EnumerateRenderableElements(scene, target, window, frameRate, frameOrigin))
        {
            foreach (FileSourceUse use in EnumerateElementFileSources(
                element,
                visitedScenes,
                skipDisabledElements: true,
                renderTarget: target,
                localRange: elementWindow?.SubtractStart(element.Start.Value),
                sceneWindow: elementWindow,
                frameRate: frameRate,
                frameOrigin: elementFrameOrigin))
            {
                yield return use;
            }
        }
    }

    /// <summary>
    /// A zero-length window counts as an instant. A range matches it only by containing its start,
    /// because an empty range could not intersect anything.
    /// </summary>
    private static bool RangeOverlapsWindow(TimeRange range, TimeRange window)
    {
        return window.IsEmpty
            ? range.Contains(window.Start)
            : range.Intersects(window);
    }

    /// <summary>
    /// Null when the property is not owned by a SourceVideo. Callers then keep the Deinterlace that
    /// a deeper walk already attached.
    /// </summary>
    private static VideoDeinterlaceOptions? GetVideoSettings(IProperty? property)
    {
        return SourceVideo.FindSourceOwner(property)?.GetDeinterlaceOptions();
    }

    /// <summary>
    /// True when offset and speed are static at zero and 100. Only then is the referenced scene's
    /// time the sound's local time shifted by the scene start, so the window can be carried across.
    /// Any other mapping drops the window and the whole referenced scene is walked.
    /// </summary>
    private static bool IsIdentityAudioMap(SceneSound sceneSound)
    {
        return sceneSound.OffsetPosition.GetKeyFrameAnimation<MediaTime>() == null
            && sceneSound.OffsetPosition.Value == MediaTime.Zero
            && sceneSound.Speed.GetKeyFrameAnimation<float>() == null
            && sceneSound.Speed.Value == 100;
    }

    /// <summary>
    /// Rules for graph-fed drawables. A walk with no window is allowed once and also marks the
    /// drawable as visited. A windowed walk is allowed once, and never after a full walk. Example:
    /// reached first with a window and then with none, the drawable is walked twice; reached first
    /// with none, any later windowed visit is refused.
    /// </summary>
    private static bool TryVisitGraphDrawable(Drawable drawable, TimeRange? localRange, ObjectWalkContext context)
    {
        if (localRange == null)
        {
            if (!context.VisitedFullWalkTargets.Add(drawable))
            {
                return false;
            }

            context.VisitedTargets.Add(drawable);
            return true;
        }

        return !context.VisitedFullWalkTargets.Contains(drawable) && context.VisitedTargets.Add(drawable);
    }

    /// <summary>
    /// First pass: gathers the engine properties of every input port that has a live, accepted
    /// connection in all graphs of the model, and adds any inherited from an enclosing graph.
    /// Second pass: walks each node's ports under a context that carries this set.
    /// </summary>
    private static IEnumerable<FileSourceUse> EnumerateGraphSources(
        GraphModel model,
        HashSet<GraphGroup> visitedGraphGroups,
        TimeRange? localRange = null,
        TimeRange? sceneWindow = null,
        ObjectWalkContext? walkContext = null,
        bool skipDisabledElements = false)
    {
        // One value set covers the whole graph, so an engine object used by several nodes is
        // expanded once.
        HashSet<EngineObject> visitedValues = new(ReferenceEqualityComparer.Instance);
        HashSet<IProperty> connectedInputs = new(ReferenceEqualityComparer.Instance);
        IReadOnlySet<IProperty>? contextInputs = walkContext?.ConnectedNodeInputs;
        if (contextInputs != null)
        {
            connectedInputs.UnionWith(contextInputs);
        }

        foreach (GraphNode node in model.EnumerateGraphs().SelectMany(graph => graph.Nodes))
        {
            foreach (IInputPort input in node.EnumerateMembers().OfType<IInputPort>())
            {
                if (input.Connection.Value.Value != null && node.CanConnectInput(input) && input.Property?.GetEngineProperty() is { } property)
                {
                    connectedInputs.Add(property);
                }
            }
        }

        // Without a caller context the scene set starts empty, so recursion through scenes is
        // guarded only inside this graph walk.
        walkContext ??= new ObjectWalkContext(
            [],
            visitedGraphGroups,
            new HashSet<Drawable>(ReferenceEqualityComparer.Instance),
            new HashSet<Drawable>(ReferenceEqualityComparer.Instance),
            sceneWindow);
        // The copy keeps the caller's visited sets; only the connected-input set changes.
        walkContext = walkContext with { ConnectedNodeInputs = connectedInputs };

        foreach (FileSourceUse use in Graph(model))
        {
            yield return use;
        }

        IEnumerable<FileSourceUse> Graph(GraphModel graph)
        {
            foreach (GraphNode node in graph.Nodes)
            {
                foreach (FileSourceUse use in EnumerateNodePropertySources(node, localRange, visitedValues, sceneWindow, walkContext, skipDisabledElements))
                {
                    yield return use;
                }

                // A group graph is entered once per set of visited graph groups, which stops
                // groups that contain themselves directly or indirectly.
                if (node is GroupNode groupNode && visitedGraphGroups.Add(groupNode.Group.Value))
                {
                    foreach (FileSourceUse use in Graph(groupNode.Group.Value))
                    {
                        yield return use;
                    }
                }
            }
        }
    }

    /// <summary>
    /// nodeWindow is the local range re-based by the node's start. A port whose value comes from a
    /// connection is skipped, because the stored property is not what the node receives.
    /// </summary>
    private static IEnumerable<FileSourceUse> EnumerateNodePropertySources(GraphNode node, TimeRange? localRange, HashSet<EngineObject> visitedValues, TimeRange? sceneWindow, ObjectWalkContext walkContext, bool skipDisabledElements = false)
    {
        TimeRange? nodeWindow = localRange?.SubtractStart(node.Start);
        foreach (INodeMember member in node.Items)
        {
            if (member is IInputPort or ILayerInputPort &&
                member.Property is { } property)
            {
                if (member is IInputPort inputPort &&
                    inputPort.Connection.Value.Value != null &&
                    node.CanConnectInput(inputPort))
                {
                    continue;
                }

                if (property.GetEngineProperty() is { } engineProperty &&
                    walkContext.ConnectedNodeInputs?.Contains(engineProperty) == true)
                {
                    continue;
                }

                // A layer input port is passed here as an output port, so its settings come from
                // the inputs it connects to. A plain input port uses group boundary mapping or its
                // own SourceVideo owner. Distinct collapses repeats; null can be one of the
                // entries.
                VideoDeinterlaceOptions?[] settings = (member is ILayerInputPort portMember
                    ? EnumerateConnectedVideoSettings(portMember)
                    : EnumerateInputVideoSettings(node, (IInputPort)member))
                    .Distinct().ToArray();
                // No settings means nothing downstream uses the port, for example a layer input
                // port with no accepted connections, so the member adds no sources.
                if (settings.Length == 0)
                {
                    continue;
                }

                IKeyFrameAnimation? animation = (property as IAnimatablePropertyAdapter)?.Animation;
                // With a window, an animation whose every keyframe has a value replaces the static
                // value, so the static value is not reported. With no window the static value is
                // always included.
                bool animationSuppliesValue = nodeWindow is { } && AnimationSuppliesValue(animation);
                if (!animationSuppliesValue)
                {
                    foreach (FileSourceUse use in EnumeratePropertyValueFileSources(property.GetValue(), nodeWindow, skipDisabledElements, visitedValues, walkContext))
                    {
                        foreach (FileSourceUse withSettings in WithVideoSettings(use, settings))
                        {
                            yield return withSettings;
                        }
                    }
                }

                if (animation != null)
                {
                    foreach (FileSourceUse use in EnumerateAnimatedFileSources(animation, nodeWindow, skipDisabledElements, visitedValues, sceneWindow, walkContext))
                    {
                        foreach (FileSourceUse withSettings in WithVideoSettings(use, settings))
                        {
                            yield return withSettings;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A GroupNode input is mapped to the inner port of that group, and a GroupOutput input to the
    /// outer output of its parent group. The connections of that port are then followed to their
    /// consumers. Any other input yields exactly one entry, the SourceVideo settings of its own
    /// property, which may be null.
    /// </summary>
    private static IEnumerable<VideoDeinterlaceOptions?> EnumerateInputVideoSettings(
        GraphNode node,
        IInputPort input,
        HashSet<IOutputPort>? visited = null)
    {
        IOutputPort? outerOutput = node switch
        {
            GroupNode group => group.FindInnerInput(input),
            GroupOutput groupOutput => groupOutput.FindHierarchicalParent<GroupNode>()?.FindOuterOutput(input),
            _ => null
        };
        return outerOutput != null
            ? EnumerateConnectedVideoSettings(outerOutput, visited)
            : [GetVideoSettings(input.Property?.GetEngineProperty())];
    }

    /// <summary>
    /// Deduplicates with the same full-walk and windowed rules as TryVisitGraphDrawable, using
    /// effect sets that the caller creates once for each drawable. The visited marks are set before
    /// the enabled check, so a disabled effect also counts as visited.
    /// </summary>
    private static IEnumerable<FileSourceUse> EnumerateFilterEffectGraphSources(
        FilterEffect? effect,
        HashSet<GraphGroup> visitedGraphGroups,
        HashSet<FilterEffect> visitedFilterEffects,
        HashSet<FilterEffect> visitedFullWalkFilterEffects,
        bool skipDisabledElements,
        TimeRange? localRange = null,
        TimeRange? sceneWindow = null,
        ObjectWalkContext? walkContext = null)
    {
        if (effect == null)
        {
            yield break;
        }

        if (localRange == null)
        {
            if (!visitedFullWalkFilterEffects.Add(effect))
            {
                yield break;
            }

            visitedFilterEffects.Add(effect);
        }
        else
        {
            if (visitedFullWalkFilterEffects.Contains(effect))
            {
                yield break;
            }

            if (!visitedFilterEffects.Add(effect))
            {
                yield break;
            }
        }

        if (skipDisabledElements && !effect.IsEnabled.Value)
        {
            yield break;
        }

        switch (effect)
        {
            // For each enabled child, its own properties are walked first and then its graph or
            // chained effects.
            case FilterEffectGroup group:
                {
                    foreach (FilterEffect child in group.Children)
                    {
                        if (skipDisabledElements && !child.IsEnabled.Value)
                        {
                            continue;
                        }

                        foreach (FileSourceUse use in EnumeratePropertyFileSources(child, localRange, skipDisabledElements, sceneWindow: sceneWindow, walkContext: walkContext))
                        {
                            yield return use;
                        }

                        foreach (FileSourceUse graphUse in EnumerateFilterEffectGraphSources(child, visitedGraphGroups, visitedFilterEffects, visitedFullWalkFilterEffects, skipDisabledElements, localRange, sceneWindow, walkContext))
                        {
                            yield return graphUse;
                        }
                    }

                    break;
                }
            case NodeGraphFilterEffect nodeEffect:
                {
                    // A node graph effect with no model property, or with an empty model, adds
                    // nothing.
                    if (nodeEffect.Model is not { } modelProperty || modelProperty.Value is not { } model)
                    {
                        yield break;
                    }

                    foreach (FileSourceUse use in EnumerateGraphSources(model, visitedGraphGroups, localRange, sceneWindow, walkContext, skipDisabledElements))
                    {
                        yield return use;
                    }

                    break;
                }
            case FilterEffectPresenter presenter:
                {
                    // The presenter's target is resolved through reference expressions; the shared
                    // visited sets end any loop of presenters.
                    FilterEffect? target = ResolveExpressionValue<FilterEffect>(presenter, presenter.Target, walkContext: walkContext);
                    if (target == null)
                    {
                        yield break;
                    }

                    foreach (FileSourceUse use in EnumerateFilterEffectGraphSources(target, visitedGraphGroups, visitedFilterEffects, visitedFullWalkFilterEffects, skipDisabledElements, localRange, sceneWindow, walkContext))
                    {
                        yield return use;
                    }

                    break;
                }
            // The delayed effect is walked with no local range and no scene window, so every
            // keyframe counts and it is marked as fully walked.
            case DelayAnimationEffect delay when ResolveExpressionValue<FilterEffect>(delay, delay.Effect, walkContext: walkContext) is { } delayed:
                foreach (FileSourceUse use in EnumerateFilterEffectGraphSources(delayed, visitedGraphGroups, visitedFilterEffects, visitedFullWalkFilterEffects, skipDisabledElements, walkContext: walkContext))
                {
                    yield return use;
                }
                break;
        }
    }

    /// <summary>
    /// Decides whether an expression takes over the property's value. Keyframe animations return
    /// false because the animation paths cover them. A node-port expression overrides only when
    /// there is no context, no graph input set, or the property is graph-connected.
    /// </summary>
    private static bool HasActiveExpression(IProperty property, ObjectWalkContext? context)
    {
        if (property is IExpressionProperty { Expression: { } expression })
        {
            if (expression is IKeyFrameAnimation)
            {
                return false;
            }
            if (expression is not INodePortExpression)
            {
                return true;
            }
            if (context == null)
            {
                return true;
            }
            // Example: inside a graph whose connected set lacks this property, Contains gives
            // false and the result is false. Outside a graph the set is null, null != false holds,
            // and the result is true.
            return context.ConnectedNodeInputs?.Contains(property) != false;
        }
        return false;
    }

    /// <summary>
    /// Branches run in order: a direct file source stops at once, graph lists, brush or texture
    /// drawables, scene sounds, sound groups, and then any other engine object. Outside a graph
    /// context a list value falls through to the checks below.
    /// </summary>
    private static IEnumerable<FileSourceUse> EnumeratePropertyValueFileSources(
        object? value,
        TimeRange? localRange,
        bool skipDisabledElements,
        HashSet<EngineObject> visitedValues,
        ObjectWalkContext? walkContext = null)
    {
        if (value is IFileSource directSource)
        {
            // The default Deinterlace here is replaced by callers that know the owning
            // SourceVideo.
            yield return new FileSourceUse(directSource);
            yield break;
        }

        if (walkContext?.ConnectedNodeInputs != null &&
            value is System.Collections.IList list)
        {
            foreach (EngineObject child in list.OfType<EngineObject>())
            {
                if (child is Drawable childDrawable)
                {
                    if ((!skipDisabledElements || childDrawable.IsEnabled.Value) &&
                        TryVisitGraphDrawable(childDrawable, localRange, walkContext))
                    {
                        foreach (FileSourceUse use in EnumerateObjectFileSources(childDrawable, walkContext, skipDisabledElements, localRange))
                        {
                            yield return use;
                        }
                    }

                    // Drawables never fall through to the generic branch, whether they were
                    // walked, disabled or already visited.
                    continue;
                }

                foreach (FileSourceUse use in EnumeratePropertyValueFileSources(child, localRange, skipDisabledElements, visitedValues, walkContext))
                {
                    yield return use;
                }
            }
            yield break;
        }

        if (walkContext != null)
        {
            // A nested drawable is walked once per context through VisitedTargets alone, whatever
            // its window. Control then continues, so the value can still match the branches below.
            Drawable? nestedDrawable = ResolveNestedDrawable(value, walkContext);
            if (nestedDrawable != null && (!skipDisabledElements || nestedDrawable.IsEnabled.Value) && walkContext.VisitedTargets.Add(nestedDrawable))
            {
                foreach (FileSourceUse use in EnumerateObjectFileSources(nestedDrawable, walkContext, skipDisabledElements, localRange))
                {
                    yield return use;
                }
            }
        }

        if (walkContext != null
            && value is SceneSound sceneSound
            && ResolveExpressionValue<Scene>(sceneSound, sceneSound.ReferencedScene, walkContext: walkContext) is { } referencedSceneSoundScene)
        {
            // The window is carried only for an identity audio map, shifted by the referenced
            // scene's start; otherwise it is null and all of the scene is walked. The frame origin
            // is moved into the referenced scene the same way: minus the sound's start, plus the
            // scene's start.
            TimeRange? referencedAudioSceneWindow = IsIdentityAudioMap(sceneSound) && localRange is { } audioWindow
                ? audioWindow.AddStart(referencedSceneSoundScene.Start.Value)
                : null;
            foreach (FileSourceUse use in EnumerateReferencedSceneSources(
                referencedSceneSoundScene,
                walkContext.VisitedScenes,
                skipDisabledElements,
                renderTarget: CompositionTarget.LocalAudioEngine,
                referencedAudioSceneWindow,
                referencedAudioSceneWindow,
                walkContext.FrameRate,
                (walkContext.FrameOrigin - sceneSound.Start) + referencedSceneSoundScene.Start.Value))
            {
                yield return use;
            }
            // Stops here, so the scene sound's own properties are not walked on this path.
            yield break;
        }

        if (value is SoundGroup soundGroup)
        {
            // A sound group that was already expanded is skipped; only its children are walked
            // here, not its own properties.
            if (!visitedValues.Add(soundGroup))
            {
                yield break;
            }

            foreach (Sound child in soundGroup.Children)
            {
                if (!skipDisabledElements || child.IsEnabled.Value)
                {
                    foreach (FileSourceUse use in EnumeratePropertyValueFileSources(child, localRange, skipDisabledElements, visitedValues, walkContext))
                    {
                        yield return use;
                    }
                }
            }
            yield break;
        }

        // Drawables, scene sounds, scenes, elements and graph nodes are not expanded from a plain
        // property value here. Any other engine object, if enabled or if skipping is off, is
        // walked once per value set through all its properties.
        if (value is EngineObject engineObject and not (Drawable or SceneSound or Scene or Element or GraphNode)
            && (!skipDisabledElements || engineObject.IsEnabled.Value))
        {
            if (!visitedValues.Add(engineObject))
            {
                yield break;
            }

            foreach (FileSourceUse use in EnumeratePropertyFileSources(engineObject, localRange, skipDisabledElements, visitedValues, walkContext?.SceneWindow, walkContext))
            {
                yield return use;
            }
        }
    }

    /// <summary>
    /// Only drawable brushes and drawable texture sources are unwrapped; any other value gives
    /// null.
    /// </summary>
    private static Drawable? ResolveNestedDrawable(object? value, ObjectWalkContext walkContext)
    {
        return value switch
        {
            DrawableBrush brush => ResolveExpressionValue<Drawable>(brush, brush.Drawable, walkContext: walkContext),
            DrawableTextureSource textureSource => ResolveExpressionValue<Drawable>(textureSource, textureSource.Drawable, walkContext: walkContext),
            _ => null,
        };
    }

    /// <summary>
    /// Follows a reference expression. With no property path, the referenced object is treated as a
    /// value. With a path, the first property whose name matches case-insensitively is walked
    /// through its own expression, its value and its keyframes. Any other kind of expression adds
    /// nothing.
    /// </summary>
    private static IEnumerable<FileSourceUse> EnumerateExpressionFileSources(
        EngineObject owner,
        IExpression? expression,
        TimeRange? localRange,
        bool skipDisabledElements,
        HashSet<EngineObject> visitedValues,
        TimeRange? sceneWindow = null,
        HashSet<IProperty>? visitedExpressionProps = null,
        ObjectWalkContext? walkContext = null)
    {
        if (expression is IReferenceExpression reference &&
            ReferenceScope.Find(owner, reference.ObjectId) is EngineObject referencedObject)
        {
            if (!reference.HasPropertyPath)
            {
                foreach (FileSourceUse use in EnumeratePropertyValueFileSources(referencedObject, localRange, skipDisabledElements, visitedValues, walkContext))
                {
                    yield return use;
                }
                yield break;
            }

            IProperty? referencedProperty = referencedObject.Properties.FirstOrDefault(p =>
                string.Equals(p.Name, reference.PropertyPath, StringComparison.OrdinalIgnoreCase));
            if (referencedProperty != null)
            {
                // A referenced property fed by a graph connection is skipped, like the connected
                // properties in the direct walk.
                if (walkContext?.ConnectedNodeInputs?.Contains(referencedProperty) == true)
                {
                    yield break;
                }
                visitedExpressionProps ??= new HashSet<IProperty>(ReferenceEqualityComparer.Instance);
                // visitedExpressionProps is passed down the chain, so references that loop back to
                // a property already on the chain end here.
                if (!visitedExpressionProps.Add(referencedProperty))
                {
                    yield break;
                }
                foreach (FileSourceUse use in EnumerateExpressionFileSources(referencedObject, referencedProperty is IExpressionProperty { Expression: { } targetExpression } ? targetExpression : null, localRange, skipDisabledElements, visitedValues, sceneWindow, visitedExpressionProps, walkContext))
                {
                    yield return use;
                }

                // With a window, an active expression or a fully valued animation hides the static
                // value. Without a window both the value and the keyframes are walked. An active
                // expression also hides the keyframes.
                bool targetExpressionOverrides = localRange != null && HasActiveExpression(referencedProperty, walkContext);
                if (!(localRange != null && (targetExpressionOverrides || (referencedProperty.GetKeyFrameAnimation() is { } targetAnimation && AnimationSuppliesValue(targetAnimation)))))
                {
                    foreach (FileSourceUse use in EnumeratePropertyValueFileSources(referencedProperty.Value, localRange, skipDisabledElements, visitedValues, walkContext))
                    {
                        yield return use;
                    }
                }

                if (!targetExpressionOverrides)
                {
                    foreach (FileSourceUse use in EnumerateAnimatedFileSources(referencedProperty.GetKeyFrameAnimation(), localRange, skipDisabledElements, visitedValues, sceneWindow, walkContext))
                    {
                        yield return use;
                    }
                }
            }
        }
    }

    /// <summary>
    /// An animation with no keyframes returns false, so the static value still counts. One null
    /// keyframe also returns false, because that keyframe leaves the static value in use.
    /// </summary>
    private static bool AnimationSuppliesValue(IKeyFrameAnimation? animation)
    {
        return animation is { KeyFrames: { Count: > 0 } }
            && animation.KeyFrames.All(k => k.Value != null);
    }

    /// <summary>
    /// プロパティの IExpression がオブジェクト参照(<see cref="IReferenceExpression"/>)の場合、
    /// 参照先を <see cref="ReferenceScope.Find"/> で解決して <typeparamref name="T"/> として返す。
    /// 解決できなければプロパティの既定値を返す。
    /// </summary>
    private static T? ResolveExpressionValue<T>(EngineObject owner, IProperty property, HashSet<IProperty>? visited = null, ObjectWalkContext? walkContext = null) where T : class
    {
        // Graph 接続済みプロパティは式で宣言された ObjectId より接続値を優先する。
        if (walkContext?.ConnectedNodeInputs?.Contains(property) == true)
            return default;

        // The visited set stops reference cycles; a property reached a second time falls back to
        // its default value.
        visited ??= new HashSet<IProperty>(ReferenceEqualityComparer.Instance);
        if (!visited.Add(property))
            return property.DefaultValue as T;

        if (property is IExpressionProperty { Expression: IReferenceExpression reference })
        {
            ICoreObject? target = ReferenceScope.Find(owner, reference.ObjectId);
            if (target != null)
            {
                // With no property path the referenced object itself is the result if it has the
                // requested type; otherwise the default value is used.
                if (!reference.HasPropertyPath)
                    return target as T ?? property.DefaultValue as T;

                if (target is EngineObject targetOwner)
                {
                    IProperty? targetProperty = targetOwner.Properties.FirstOrDefault(p =>
                        string.Equals(p.Name, reference.PropertyPath, StringComparison.OrdinalIgnoreCase));
                    if (targetProperty != null)
                        return ResolveExpressionValue<T>(targetOwner, targetProperty, visited, walkContext);
                }
            }
            return property.DefaultValue as T;
        }

        // A property with no reference expression gives its stored Value, or null if the type does
        // not match.
        return property.Value as T;
    }

    /// <summary>
    /// Reports the values of the keyframes that are active inside the window. With no window, every
    /// keyframe that has a value is reported.
    /// </summary>
    private static IEnumerable<FileSourceUse> EnumerateAnimatedFileSources(
        IKeyFrameAnimation? animation,
        TimeRange? localRange = null,
        bool skipDisabledElements = false,
        HashSet<EngineObject>? visitedValues = null,
        TimeRange? sceneWindow = null,
        ObjectWalkContext? walkContext = null)
    {
        if (animation != null)
        {
            visitedValues ??= new HashSet<EngineObject>(ReferenceEqualityComparer.Instance);
            // Global-clock animations are tested against the scene window and others against the
            // local range.
            TimeRange? window = animation.UseGlobalClock.Value ? sceneWindow : localRange;
            IReadOnlyList<IKeyFrame> keyFrames = animation.KeyFrames;
            for (int i = 0; i < keyFrames.Count; i++)
            {
                object? value = keyFrames[i].Value;
                if (value == null)
                {
                    continue;
                }

                if (window is TimeRange range)
                {
                    MediaTime prev = i > 0 ? keyFrames[i - 1].KeyTime.Value : MediaTime.MinValue;
                    // Keyframe i is treated as active from the previous key's time, exclusive, up
                    // to its own time; the last one extends to MaxValue. Example: keys at 0s, 2s
                    // and 5s with window [3s,4s): key 0 fails 3 <= 0, key 1 fails 3 <= 2, and key
                    // 2 passes.
                    MediaTime next = i < keyFrames.Count - 1 ? keyFrames[i].KeyTime.Value : MediaTime.MaxValue;
                    // An empty window is a single instant at its start. Example: an instant at 1s
                    // keeps the key at 2s, since 0 < 1 <= 2.
                    bool inRange = range.Duration <= MediaTime.Zero
                        ? prev < range.Start && range.Start <= next
                        : prev < range.End && range.Start <= next;
                    if (!inRange)
                    {
                        continue;
                    }
                }

                // The local range, not the chosen window, goes down to the value, so nested
                // local-time filtering stays relative to this object.
                foreach (FileSourceUse use in EnumeratePropertyValueFileSources(value, localRange, skipDisabledElements, visitedValues, walkContext))
                {
                    yield return use;
                }
            }
        }
    }

    /// <summary>
    /// Each property contributes sources from its reference expression, its static value and its
    /// keyframes, in that order, with the override rules of HasActiveExpression and
    /// AnimationSuppliesValue. Properties fed by a graph connection are skipped.
    /// </summary>
    private static IEnumerable<FileSourceUse> EnumeratePropertyFileSources(
        EngineObject obj,
        TimeRange? localRange = null,
        bool skipDisabledElements = false,
        HashSet<EngineObject>? visitedValues = null,
        TimeRange? sceneWindow = null,
        ObjectWalkContext? walkContext = null)
    {
        visitedValues ??= new HashSet<EngineObject>(ReferenceEqualityComparer.Instance);
        foreach (IProperty property in obj.Properties)
        {
            if (walkContext?.ConnectedNodeInputs?.Contains(property) == true)
            {
                continue;
            }

            // A non-null owner setting replaces whatever a deeper walk attached to the uses of
            // this property; a null setting keeps it.
            VideoDeinterlaceOptions? settings = GetVideoSettings(property);

            foreach (FileSourceUse use in EnumerateExpressionFileSources(obj, (property as IExpressionProperty)?.Expression, localRange, skipDisabledElements, visitedValues, sceneWindow, walkContext: walkContext))
            {
                yield return use with { Deinterlace = settings ?? use.Deinterlace };
            }

            bool targetExpressionOverrides = localRange != null && HasActiveExpression(property, walkContext);
            if (!(localRange != null && (targetExpressionOverrides || (property.GetKeyFrameAnimation() is { } propertyAnimation && AnimationSuppliesValue(propertyAnimation)))))
            {
                foreach (FileSourceUse use in EnumeratePropertyValueFileSources(property.Value, localRange, skipDisabledElements, visitedValues, walkContext))
                {
                    yield return use with { Deinterlace = settings ?? use.Deinterlace };
                }
            }

            if (!targetExpressionOverrides)
            {
                foreach (FileSourceUse use in EnumerateAnimatedFileSources(property.GetKeyFrameAnimation(), localRange, skipDisabledElements, visitedValues, sceneWindow, walkContext))
                {
                    yield return use with { Deinterlace = settings ?? use.Deinterlace };
                }
            }
        }
    }

    /// <summary>
    /// Walks the object's properties, then the filter effect of a drawable, then children or
    /// targets by concrete type, and finally scene-sound and sound-group content. For a given
    /// object more than one of these parts can apply.
    /// </summary>
    private static IEnumerable<FileSourceUse> EnumerateObjectFileSources(
        EngineObject obj,
        ObjectWalkContext walkContext,
        bool skipDisabledElements,
        TimeRange? localRange = null)
    {
        foreach (FileSourceUse use in EnumeratePropertyFileSources(obj, localRange, skipDisabledElements, null, walkContext.SceneWindow, walkContext))
        {
            yield return use;
        }

        if (obj is Drawable drawable)
        {
            FilterEffect? effect = ResolveExpressionValue<FilterEffect>(drawable, drawable.FilterEffect, walkContext: walkContext);
            // The effect sets are fresh for each drawable; only graph groups are shared through
            // the context.
            foreach (FileSourceUse use in EnumerateFilterEffectGraphSources(effect, walkContext.VisitedGraphGroups, new HashSet<FilterEffect>(ReferenceEqualityComparer.Instance), new HashSet<FilterEffect>(ReferenceEqualityComparer.Instance), skipDisabledElements, localRange, walkContext.SceneWindow, walkContext))
            {
                yield return use;
            }
        }
        switch (obj)
        {
            case NodeGraphDrawable { Model: { Value: { } graphModel } }:
                foreach (FileSourceUse use in EnumerateGraphSources(graphModel, walkContext.VisitedGraphGroups, localRange, walkContext.SceneWindow, walkContext, skipDisabledElements))
                {
                    yield return use;
                }
                break;
            case SceneDrawable sceneDrawable when ResolveExpressionValue<Scene>(sceneDrawable, sceneDrawable.ReferencedScene, walkContext: walkContext) is { } scene:
                {
                    // The referenced scene's time can be worked out only when the offset is
                    // static, with no expression, no keyframes and no graph connection. Then the
                    // start is the scene start plus the offset. Otherwise the whole referenced
                    // scene is walked.
                    MediaTime? referencedStart = !sceneDrawable.OffsetPosition.HasExpression
                        && sceneDrawable.OffsetPosition.GetKeyFrameAnimation() == null
                        && walkContext.ConnectedNodeInputs?.Contains(sceneDrawable.OffsetPosition) != true
                        ? scene.Start.Value + sceneDrawable.OffsetPosition.Value
                        : null;
                    // Example: a local range starting at 2s, a scene start of 10s and an offset of
                    // 3s give a start of 13s, re-based to begin at 15s.
                    TimeRange? referencedWindow = referencedStart is { } start ? localRange?.AddStart(start) : null;
                    foreach (FileSourceUse use in EnumerateReferencedSceneSources(
                        scene,
                        walkContext.VisitedScenes,
                        skipDisabledElements,
                        renderTarget: CompositionTarget.LocalGraphicsContext,
                        referencedWindow,
                        referencedWindow,
                        walkContext.FrameRate,
                        (walkContext.FrameOrigin - sceneDrawable.Start) + referencedStart))
                    {
                        yield return use;
                    }

                    break;
                }

            case DrawableGroup group:
                foreach (FileSourceUse use in EnumerateChildDrawableSources(group.Children, walkContext, skipDisabledElements, localRange))
                {
                    yield return use;
                }
                break;

            case DrawableDecorator decorator:
                foreach (FileSourceUse use in EnumerateChildDrawableSources(decorator.Children, walkContext, skipDisabledElements, localRange))
                {
                    yield return use;
                }
                break;

            case DrawableTimeController timeController when ResolveExpressionValue<Drawable>(timeController, timeController.Target, walkContext: walkContext) is { } target:
                if (skipDisabledElements && !target.IsEnabled.Value)
                {
                    break;
                }

                if (!walkContext.VisitedFullWalkTargets.Add(target))
                {
                    break;
                }

                // The target is walked with no window, no scene window and no frame origin, since
                // this controller's time mapping is not worked out. It is marked as fully walked,
                // so later windowed visits are skipped.
                foreach (FileSourceUse use in EnumerateObjectFileSources(target, walkContext with { SceneWindow = null, FrameOrigin = null }, skipDisabledElements))
                {
                    yield return use;
                }
                break;

            case DrawablePresenter presenter when ResolveExpressionValue<Drawable>(presenter, presenter.Target, walkContext: walkContext) is { } presenterTarget:
                // A presenter target is skipped when it is disabled, already fully walked or
                // already visited under a window.
                if ((skipDisabledElements && !presenterTarget.IsEnabled.Value)
                    || walkContext.VisitedFullWalkTargets.Contains(presenterTarget)
                    || !walkContext.VisitedTargets.Add(presenterTarget))
                {
                    break;
                }

                foreach (FileSourceUse use in EnumerateObjectFileSources(presenterTarget, walkContext, skipDisabledElements, localRange))
                {
                    yield return use;
                }
                break;
        }

        if (obj is SceneSound sceneSound
            && ResolveExpressionValue<Scene>(sceneSound, sceneSound.ReferencedScene, walkContext: walkContext) is { } soundScene)
        {
            // Same window and frame-origin rule as for scene sounds reached as values: the window
            // is kept only for an identity audio map.
            TimeRange? referencedAudioSceneWindow = IsIdentityAudioMap(sceneSound) && localRange is { } audioLocalRange
                ? audioLocalRange.AddStart(soundScene.Start.Value)
                : null;
            foreach (FileSourceUse use in EnumerateReferencedSceneSources(
                soundScene,
                walkContext.VisitedScenes,
                skipDisabledElements,
                renderTarget: CompositionTarget.LocalAudioEngine,
                referencedAudioSceneWindow,
                referencedAudioSceneWindow,
                walkContext.FrameRate,
                (walkContext.FrameOrigin - sceneSound.Start) + soundScene.Start.Value))
            {
                yield return use;
            }
        }

        if (obj is SoundGroup soundGroup)
        {
            // Sound group children are walked as objects with no visited check, so each of them is
            // walked in full.
            foreach (Sound child in soundGroup.Children)
            {
                if (skipDisabledElements && !child.IsEnabled.Value)
                {
                    continue;
                }
                foreach (FileSourceUse use in EnumerateObjectFileSources(child, walkContext, skipDisabledElements, localRange))
                {
                    yield return use;
                }
            }
        }
    }

    /// <summary>
    /// Sources that are not video pass through unchanged. A video source is yielded once for each
    /// setting, and a null setting keeps the use's own options. Example: settings [A, null] give
    /// two uses, one with A and one unchanged.
    /// </summary>
    private static IEnumerable<FileSourceUse> WithVideoSettings(
        FileSourceUse use,
        VideoDeinterlaceOptions?[] settings)
    {
        if (use.Source is not VideoSource)
        {
            yield return use;
            yield break;
        }

        foreach (VideoDeinterlaceOptions? item in settings)
        {
            yield return use with { Deinterlace = item ?? use.Deinterlace };
        }
    }

    /// <summary>
    /// Follows each connection from this output to an input port that its node accepts, and asks
    /// for that input's settings. Those settings may cross group boundaries and return here. The
    /// visited set of outputs stops loops, and an output with no connections yields nothing.
    /// </summary>
    private static IEnumerable<VideoDeinterlaceOptions?> EnumerateConnectedVideoSettings(
        IOutputPort output,
        HashSet<IOutputPort>? visited = null)
    {
        visited ??= new HashSet<IOutputPort>(ReferenceEqualityComparer.Instance);
        if (!visited.Add(output))
        {
            yield break;
        }

        foreach (Reference<Connection> reference in output.Connections)
        {
            var conn = reference.Value;
            // Broken connections, and those whose input is not an IInputPort, are skipped.
            if (conn?.Input.Value.Value is not IInputPort input) {
                continue;
            }
            if (input.FindHierarchicalParent<GraphNode>() is not { } node
                || !node.CanConnectInput(input))
            {
                continue;
            }
            foreach (VideoDeinterlaceOptions? item in EnumerateInputVideoSettings(node, input, visited))
            {
                yield return item;
            }
        }
    }
}

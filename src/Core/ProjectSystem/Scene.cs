using Beutl.Collections;
using Beutl.Media;

namespace Beutl.ProjectSystem;

/// <summary>A timeline: elements on layers over a span of time, rendered at a frame size.</summary>
public sealed class Scene : ProjectItem
{
    public IProperty<MediaTime> Start { get; } = new Property<MediaTime>(nameof(Start), MediaTime.Zero);

    public IProperty<MediaTime> Duration { get; } = new Property<MediaTime>(nameof(Duration), MediaTime.FromSeconds(300));

    public IProperty<PixelSize> FrameSize { get; } = new Property<PixelSize>(nameof(FrameSize), new PixelSize(1920, 1080));

    public CoreList<TimelineLayer> Layers { get; } = [];

    public CoreList<SceneMarker> Markers { get; } = [];

    public CoreList<Element> Children { get; } = [];

    /// <summary>Whether the user locked the element or the layer it lies on.</summary>
    public bool IsElementLockedByUser(Element element)
        => element.IsLocked.Value || Layers.Any(layer => layer.ZIndex.Value == element.ZIndex.Value && layer.IsLocked.Value);

    /// <summary>Whether the element may not be edited: locked by the user or protected by crash recovery.</summary>
    public bool IsElementLocked(Element element) => IsElementLockedByUser(element) || element.IsRecoveryProtected;
}

/// <summary>The settings of one row of the timeline.</summary>
public sealed class TimelineLayer : CoreObject
{
    public IProperty<int> ZIndex { get; } = new Property<int>(nameof(ZIndex), 0);

    public IProperty<bool> IsLocked { get; } = new Property<bool>(nameof(IsLocked), false);

    public IProperty<bool> IsSolo { get; } = new Property<bool>(nameof(IsSolo), false);

    public IProperty<bool> IsAudioMuted { get; } = new Property<bool>(nameof(IsAudioMuted), false);

    public IProperty<bool> IsVideoMuted { get; } = new Property<bool>(nameof(IsVideoMuted), false);
}

/// <summary>A named point on the scene's timeline.</summary>
public sealed class SceneMarker : CoreObject
{
    public IProperty<MediaTime> Time { get; } = new Property<MediaTime>(nameof(Time), MediaTime.Zero);

    public IProperty<string> Note { get; } = new Property<string>(nameof(Note), string.Empty);

    public IProperty<Color> Color { get; } = new Property<Color>(nameof(Color), default);
}

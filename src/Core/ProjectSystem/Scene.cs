using System.Collections.Immutable;
using Beutl.Audio;
using Beutl.Collections;
using Beutl.Editor;
using Beutl.Media;
using Beutl.Utilities;

namespace Beutl.ProjectSystem;

/// <summary>A timeline: elements on layers over a span of time, rendered at a frame size.</summary>
public sealed class Scene : ProjectItem
{
    public new IProperty<MediaTime> Start { get; } = new Property<MediaTime>(nameof(Start), MediaTime.Zero);

    public IProperty<MediaTime> Duration { get; } = new Property<MediaTime>(nameof(Duration), MediaTime.FromSeconds(300));

    public IProperty<PixelSize> FrameSize { get; } = new Property<PixelSize>(nameof(FrameSize), new PixelSize(1920, 1080));

    public IProperty<Rational> FrameRate { get; } = new Property<Rational>(nameof(FrameRate), new Rational(30, 1));

    public IProperty<int> SampleRate { get; } = new Property<int>(nameof(SampleRate), 44100);

    public IProperty<AudioSpeakerLayout> ChannelLayout { get; } = new Property<AudioSpeakerLayout>(nameof(ChannelLayout), AudioSpeakerLayout.Stereo);

    public CoreList<TimelineLayer> Layers { get; } = [];

    public CoreList<SceneMarker> Markers { get; } = [];

    public CoreList<Element> Children { get; } = [];

    /// <summary>Sets of element ids that are selected and moved together.</summary>
    public CoreList<ImmutableHashSet<Guid>> Groups { get; } = [];

    private Dictionary<string, MediaFileFingerprint> _mediaFingerprints = new(StringComparer.Ordinal);

    /// <summary>The fingerprints of the media files the scene uses, by file path.</summary>
    public IReadOnlyDictionary<string, MediaFileFingerprint> MediaFingerprints => _mediaFingerprints;

    public void SetMediaFingerprints(IEnumerable<KeyValuePair<string, MediaFileFingerprint>> fingerprints)
        => _mediaFingerprints = new(fingerprints, StringComparer.Ordinal);

    /// <summary>The layer above every element of the scene.</summary>
    public int GetFirstFreeLayer() => Children.Count == 0 ? 0 : Children.Max(element => element.ZIndex.Value) + 1;

    /// <summary>
    /// Adds <paramref name="element"/>, making room on its layer as <paramref name="overlap"/> says, and
    /// lengthens the scene to cover it when <paramref name="autoAdjustDuration"/>.
    /// </summary>
    public void AddChild(Element element, ElementOverlapHandling overlap, bool autoAdjustDuration)
    {
        Element[] later = [.. Children
            .Where(other => other.ZIndex.Value == element.ZIndex.Value && other.Start.Value >= element.Start.Value)
            .OrderBy(other => other.Start.Value)];
        if (later.FirstOrDefault() is { } next && next.Start.Value < element.Range.End)
        {
            if (overlap == ElementOverlapHandling.ResizeSpecifiedElement)
            {
                element.Length.Value = next.Start.Value - element.Start.Value;
            }
            else
            {
                MediaTime shift = element.Range.End - next.Start.Value;
                foreach (Element other in later) other.Start.Value += shift;
            }
        }

        Children.Add(element);
        ExtendDurationToCover(element.Range.End, autoAdjustDuration);
    }

    public void RemoveChild(Element element) => Children.Remove(element);

    /// <summary>Finds elements by layer and time.</summary>
    public SceneElementIndex ElementIndex => new(this);

    public Rational GetFrameRate() => FrameRate.Value;

    public int GetSampleRate() => SampleRate.Value;

    public AudioSpeakerLayout GetSpeakerLayout() => ChannelLayout.Value;

    /// <summary>The channels of the scene's mix, with the usual speakers of its layout.</summary>
    public AudioChannelLayout GetChannelLayout() => AudioChannelLayout.GetDefault((int)ChannelLayout.Value);

    /// <summary>Lengthens the scene to reach <paramref name="end"/> when <paramref name="autoAdjust"/> and it ends earlier.</summary>
    public void ExtendDurationToCover(MediaTime end, bool autoAdjust)
    {
        if (autoAdjust && end > Start.Value + Duration.Value) Duration.Value = end - Start.Value;
    }

    /// <summary>The group that holds the element with <paramref name="id"/>, if any.</summary>
    public ImmutableHashSet<Guid>? FindGroup(Guid id) => Groups.FirstOrDefault(group => group.Contains(id));

    public void RemoveElementsFromGroups(IReadOnlyCollection<Guid> ids) => ElementGroups.RemoveIds(Groups, ids);

    /// <summary>
    /// The layer reached by counting <paramref name="count"/> unlocked layers upward from
    /// <paramref name="firstLayer"/>, stepping over locked ones: the first unlocked layer for 0.
    /// </summary>
    public int CountUnlockedLayers(int firstLayer, int count)
    {
        for (int layer = Math.Max(firstLayer, 0); ; layer++)
        {
            if (IsLayerLocked(layer)) continue;
            if (count-- <= 0) return layer;
        }
    }

    /// <summary>Whether the user locked the element or the layer it lies on.</summary>
    public bool IsElementLockedByUser(Element element)
        => element.IsLocked.Value || IsLayerLocked(element.ZIndex.Value);

    private bool IsLayerLocked(int zIndex) => Layers.Any(layer => layer.ZIndex.Value == zIndex && layer.IsLocked.Value);

    /// <summary>Whether the element may not be edited: locked by the user or protected by crash recovery.</summary>
    public bool IsElementLocked(Element element) => IsElementLockedByUser(element) || element.IsRecoveryProtected;
}

/// <summary>A scene's elements looked up by layer and time.</summary>
public readonly struct SceneElementIndex(Scene scene)
{
    /// <summary>Whether an element on layer <paramref name="zIndex"/> shares time with <paramref name="range"/>.</summary>
    public bool Overlaps(int zIndex, TimeRange range)
        => scene.Children.Any(element => element.ZIndex.Value == zIndex && element.Range.Intersects(range));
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
    public SceneMarker()
    {
    }

    public SceneMarker(MediaTime time, string name)
    {
        Time.Value = time;
        Name.Value = name;
    }

    /// <summary>Whether the marker is held at its place, so that adding markers does not count it.</summary>
    public bool IsPinned { get; set; }

    public IProperty<MediaTime> Time { get; } = new Property<MediaTime>(nameof(Time), MediaTime.Zero);

    public IProperty<string> Note { get; } = new Property<string>(nameof(Note), string.Empty);

    public IProperty<Color> Color { get; } = new Property<Color>(nameof(Color), default);
}

/// <summary>How an added element makes room where it overlaps the next element on its layer.</summary>
public enum ElementOverlapHandling
{
    /// <summary>The following elements on the layer move later.</summary>
    MoveFollowingElements,

    /// <summary>The added element is shortened to end where the next one starts.</summary>
    ResizeSpecifiedElement,
}

/// <summary>Names the files that elements are saved in beside their scene.</summary>
public static class ElementFileNaming
{
    public static Uri GetUri(Uri sceneUri, Guid elementId) => new(sceneUri, $"{elementId:N}.belm");
}

/// <summary>Elements saved or copied together, with their groups.</summary>
public sealed class ElementSet : CoreObject
{
    public CoreList<Element> Elements { get; } = [];

    public CoreList<ImmutableHashSet<Guid>> Groups { get; } = [];
}

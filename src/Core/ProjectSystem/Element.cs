using Beutl.Collections;
using Beutl.Engine;
using Beutl.Graphics.Transitions;
using Beutl.Media;

namespace Beutl.ProjectSystem;

/// <summary>A clip of the timeline: its objects, shown from <see cref="Start"/> for <see cref="Length"/> on layer <see cref="ZIndex"/>.</summary>
public sealed class Element : EngineObject
{
    public new IProperty<MediaTime> Start { get; } = new Property<MediaTime>(nameof(Start), MediaTime.Zero);

    public IProperty<MediaTime> Length { get; } = new Property<MediaTime>(nameof(Length), MediaTime.FromSeconds(5));

    public IProperty<bool> IsLocked { get; } = new Property<bool>(nameof(IsLocked), false);

    public IProperty<Color> AccentColor { get; } = new Property<Color>(nameof(AccentColor), default);

    /// <summary>Whether the element shows in the output, not only in the editor.</summary>
    public IProperty<bool> IsVisibleInOutput { get; } = new Property<bool>(nameof(IsVisibleInOutput), true);

    /// <summary>How another layer masks this element.</summary>
    public IProperty<MatteMode> MatteMode { get; } = new Property<MatteMode>(nameof(MatteMode), ProjectSystem.MatteMode.None);

    /// <summary>Where the element's matte comes from.</summary>
    public IProperty<MatteSourceKind> MatteSourceKind { get; } = new Property<MatteSourceKind>(nameof(MatteSourceKind), ProjectSystem.MatteSourceKind.Automatic);

    /// <summary>The layer whose element is the matte, when <see cref="MatteSourceKind"/> is <see cref="ProjectSystem.MatteSourceKind.Element"/>.</summary>
    public IProperty<int?> MatteSourceZIndex { get; } = new Property<int?>(nameof(MatteSourceZIndex), null);

    /// <summary>The transition into this element.</summary>
    public IProperty<Transition?> EnterTransition { get; } = new Property<Transition?>(nameof(EnterTransition), null);

    /// <summary>The transition into the next element.</summary>
    public IProperty<Transition?> ExitTransition { get; } = new Property<Transition?>(nameof(ExitTransition), null);

    public CoreList<EngineObject> Objects { get; } = [];

    public CoreList<ElementMarker> Markers { get; } = [];

    public TimeRange Range => new(Start.Value, Length.Value);

    /// <summary>Whether the element draws at <paramref name="time"/>.</summary>
    public bool CoversGraphicsTime(MediaTime time) => Range.Contains(time);

    /// <summary>
    /// The layer whose element masks this one at <paramref name="time"/>: the chosen layer, or by default the
    /// nearest layer below with an element drawing then.
    /// </summary>
    public int? GetMatteSourceZIndex(Scene scene, MediaTime time)
        => MatteSourceKind.Value == ProjectSystem.MatteSourceKind.Element
            ? MatteSourceZIndex.Value
            : scene.Children.Where(other => other.ZIndex.Value < ZIndex.Value && other.CoversGraphicsTime(time))
                .Select(other => (int?)other.ZIndex.Value).Max();

    public void AddObject(EngineObject obj) => Objects.Add(obj);

    /// <summary>The stored definition that crash recovery could not adopt when the scene loaded.</summary>
    internal SuppressedStorageSource? HeldStorage
    {
        get;
        set
        {
            field = value;
            RecoveryProtectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Whether recovery holds the element's stored definition and it has not been reinstated; such an element is read-only.</summary>
    public bool IsRecoveryProtected => HeldStorage is not null && SuppressedStorageSource is null;

    public event EventHandler? RecoveryProtectionChanged;

    private protected override void OnSuppressedStorageSourceChanged() => RecoveryProtectionChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>The object with <paramref name="id"/> in this element, searching nested objects too when <paramref name="recursive"/>.</summary>
    public ICoreObject? FindById(Guid id, bool recursive = false)
    {
        var pending = new Queue<IHierarchical>(HierarchicalChildren);
        while (pending.TryDequeue(out IHierarchical? current))
        {
            if (current is ICoreObject found && found.Id.Value == id) return found;
            if (!recursive) continue;
            foreach (IHierarchical child in current.HierarchicalChildren) pending.Enqueue(child);
        }

        return null;
    }
}

/// <summary>A point in an element, at <see cref="Time"/> from its start, optionally on one property of one of its objects.</summary>
public sealed class ElementMarker : CoreObject
{
    public IProperty<MediaTime> Time { get; } = new Property<MediaTime>(nameof(Time), MediaTime.Zero);

    public IProperty<Guid?> ObjectId { get; } = new Property<Guid?>(nameof(ObjectId), null);

    public IProperty<string?> PropertyName { get; } = new Property<string?>(nameof(PropertyName), null);

    public IProperty<string> Note { get; } = new Property<string>(nameof(Note), string.Empty);
}

/// <summary>The start or end edge of an element, where a transition sits.</summary>
public enum ElementEdge
{
    Start,
    End,
}

/// <summary>How another layer masks an element.</summary>
public enum MatteMode
{
    None,
    Alpha,
    InvertedAlpha,
    Luma,
    InvertedLuma,
}

/// <summary>Where an element's matte comes from: chosen automatically, or the element on a given layer.</summary>
public enum MatteSourceKind
{
    Automatic,
    Element,
}

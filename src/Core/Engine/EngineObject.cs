using System.Reflection;
using Beutl.Media;

namespace Beutl.Engine;

/// <summary>A model object whose properties the engine evaluates over time.</summary>
public abstract class EngineObject : CoreObject
{
    public Property<bool> IsEnabled { get; } = new(nameof(IsEnabled), true);

    /// <summary>The time the object is shown, as the renderer last placed it.</summary>
    public IProperty<TimeRange> TimeRange { get; } = new Property<TimeRange>(nameof(TimeRange), default);

    /// <summary>The layer the object is on, as the renderer last placed it.</summary>
    public IProperty<int> ZIndex { get; } = new Property<int>(nameof(ZIndex), 0);

    /// <summary>Where the object takes part: every output by default.</summary>
    public IProperty<Beutl.Composition.CompositionTarget> CompositionTarget { get; } = new Property<Beutl.Composition.CompositionTarget>(nameof(CompositionTarget), Beutl.Composition.CompositionTarget.Shared);

    /// <summary>The start of <see cref="TimeRange"/>.</summary>
    public MediaTime Start => TimeRange.Value.Start;

    public Beutl.Composition.CompositionTarget GetCompositionTarget() => CompositionTarget.Value;

    /// <summary>The object as rendering sees it at one time.</summary>
    public class Resource(EngineObject owner, MediaTime time)
    {
        public EngineObject Owner { get; } = owner;

        public MediaTime Time { get; } = time;
    }

    /// <summary>Every property of this object, <see cref="CoreObject.Name"/> and <see cref="CoreObject.Id"/> included.</summary>
    public IEnumerable<IProperty> Properties => GetMembers(GetType())
        .Select(member => member.GetValue(this))
        .OfType<IProperty>();
}

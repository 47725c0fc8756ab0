using System.Reflection;

namespace Beutl.Engine;

/// <summary>A model object whose properties the engine evaluates over time.</summary>
public abstract class EngineObject : CoreObject
{
    public Property<bool> IsEnabled { get; } = new(nameof(IsEnabled), true);

    /// <summary>Every property of this object, <see cref="CoreObject.Name"/> and <see cref="CoreObject.Id"/> included.</summary>
    public IEnumerable<IProperty> Properties => GetMembers(GetType())
        .Select(member => member.GetValue(this))
        .OfType<IProperty>();
}

using System.Reflection;
using System.Runtime.CompilerServices;
using Beutl.Collections;
using Beutl.Engine;
using Beutl.Serialization;

namespace Beutl;

/// <summary>A node of the object tree: scenes, elements and the objects inside them.</summary>
public interface IHierarchical
{
    IHierarchical? HierarchicalParent { get; }

    IEnumerable<IHierarchical> HierarchicalChildren { get; }
}

public static class HierarchicalExtensions
{
    /// <summary>The nearest ancestor of type <typeparamref name="T"/>, or the node itself first when asked.</summary>
    public static T? FindHierarchicalParent<T>(this IHierarchical self, bool selfFirst = false)
        where T : class
    {
        for (IHierarchical? current = selfFirst ? self : self.HierarchicalParent; current is not null; current = current.HierarchicalParent)
        {
            if (current is T found) return found;
        }

        return null;
    }

    public static IHierarchical FindHierarchicalRoot(this IHierarchical self)
    {
        IHierarchical current = self;
        while (current.HierarchicalParent is { } parent) current = parent;
        return current;
    }
}

public interface ICoreObject : IHierarchical, ICoreSerializable
{
    IProperty<Guid> Id { get; }

    IProperty<string> Name { get; }

    Uri? Uri { get; set; }
}

/// <summary>
/// The base of every model object. Its public <see cref="IProperty"/> members are its values and its
/// <see cref="ICoreList"/> members its child collections; both are found by reflection, persisted under
/// their names and joined to this object as owner.
/// </summary>
public abstract class CoreObject : ICoreObject
{
    private static readonly ConditionalWeakTable<Type, PropertyInfo[]> s_members = new();

    protected CoreObject()
    {
        // Field initializers of derived classes have run by now, so their members can be joined.
        foreach (PropertyInfo member in GetMembers(GetType()))
        {
            switch (member.GetValue(this))
            {
                case IOwnedProperty property:
                    property.Owner = this;
                    break;
                case ICoreList list:
                    list.Owner = this;
                    break;
            }
        }

        // Giving a new object its id is no edit, so it is not recorded.
        ((Property<Guid>)Id).Set(Guid.NewGuid());
    }

    public IProperty<Guid> Id { get; } = new Property<Guid>(nameof(Id), Guid.Empty);

    public IProperty<string> Name { get; } = new Property<string>(nameof(Name), string.Empty);

    public Uri? Uri { get; set; }

    /// <summary>The stored definition that crash recovery held back and later reinstated for this object, if any.</summary>
    public SuppressedStorageSource? SuppressedStorageSource
    {
        get;
        set
        {
            field = value;
            OnSuppressedStorageSourceChanged();
        }
    }

    private protected virtual void OnSuppressedStorageSourceChanged()
    {
    }

    public IHierarchical? HierarchicalParent { get; internal set; }

    public IEnumerable<IHierarchical> HierarchicalChildren
    {
        get
        {
            foreach (PropertyInfo member in GetMembers(GetType()))
            {
                switch (member.GetValue(this))
                {
                    case IProperty { Value: IHierarchical child } when child.HierarchicalParent == this:
                        yield return child;
                        break;
                    case ICoreList list:
                        foreach (object? item in list)
                        {
                            if (item is IHierarchical listed) yield return listed;
                        }

                        break;
                }
            }
        }
    }

    /// <summary>The public properties and child collections of <paramref name="type"/>, in declaration order from the base type down.</summary>
    internal static PropertyInfo[] GetMembers(Type type) => s_members.GetValue(type, static t => t
        .GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(p => p.GetIndexParameters().Length == 0
                    && (typeof(IProperty).IsAssignableFrom(p.PropertyType) || typeof(ICoreList).IsAssignableFrom(p.PropertyType)))
        .OrderBy(p => Depth(p.DeclaringType!))
        .ThenBy(p => p.MetadataToken)
        .ToArray());

    private static int Depth(Type type)
    {
        int depth = 0;
        for (Type? current = type.BaseType; current is not null; current = current.BaseType) depth++;
        return depth;
    }

    internal void Adopt(object? value)
    {
        if (value is CoreObject child) child.HierarchicalParent = this;
    }

    internal void Release(object? value)
    {
        if (value is CoreObject child && child.HierarchicalParent == this) child.HierarchicalParent = null;
    }
}

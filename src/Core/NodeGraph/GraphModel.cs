using Beutl.Collections;
using Beutl.Engine;
using Beutl.Engine.Expressions;
using Beutl.NodeGraph.Nodes.Group;

namespace Beutl
{
    /// <summary>A link to another object; <see cref="Value"/> is null while the object is not there.</summary>
    public readonly record struct Reference<T>(T? Value)
        where T : class;
}

namespace Beutl.NodeGraph
{
    /// <summary>A node graph that computes an object's values.</summary>
    public class GraphModel : EngineObject
    {
        public CoreList<GraphNode> Nodes { get; } = [];

        /// <summary>This graph and, once each, every group graph inside it.</summary>
        public IEnumerable<GraphModel> EnumerateGraphs()
        {
            var seen = new HashSet<GraphModel>(ReferenceEqualityComparer.Instance);
            var pending = new Stack<GraphModel>([this]);
            while (pending.TryPop(out GraphModel? graph))
            {
                if (!seen.Add(graph)) continue;
                yield return graph;
                foreach (GroupNode group in graph.Nodes.OfType<GroupNode>())
                {
                    if (group.Group.Value is { } inner) pending.Push(inner);
                }
            }
        }
    }

    /// <summary>The graph inside a group node.</summary>
    public class GraphGroup : GraphModel
    {
    }

    /// <summary>A node of a graph model.</summary>
    public class GraphNode : EngineObject
    {
        public CoreList<NodeMember> Items { get; } = [];

        public IEnumerable<INodeMember> EnumerateMembers() => Items;

        /// <summary>Whether the node takes values through <paramref name="input"/>: it must be one of its own ports.</summary>
        public virtual bool CanConnectInput(IInputPort input) => Items.Contains(input as NodeMember);
    }

    /// <summary>The engine property behind a node member, read as a plain value.</summary>
    public interface INodePropertyAdapter
    {
        object? GetValue();

        IProperty? GetEngineProperty();
    }

    public interface INodeMember : IHierarchical
    {
        INodePropertyAdapter? Property { get; }
    }

    /// <summary>A port or setting of a graph node.</summary>
    public abstract class NodeMember : CoreObject, INodeMember
    {
        public INodePropertyAdapter? Property { get; init; }
    }

    /// <summary>A node member that carries a value of type <typeparamref name="T"/>.</summary>
    public class NodeMember<T> : NodeMember
    {
    }

    /// <summary>A link from an output port to an input port.</summary>
    public sealed class Connection : CoreObject
    {
        public IProperty<Reference<NodeMember>> Input { get; } = new Property<Reference<NodeMember>>(nameof(Input), default);

        public IProperty<Reference<NodeMember>> Output { get; } = new Property<Reference<NodeMember>>(nameof(Output), default);
    }

    public interface IInputPort : INodeMember
    {
        IProperty<Reference<Connection>> Connection { get; }
    }

    public interface IOutputPort : INodeMember
    {
        IReadOnlyList<Reference<Connection>> Connections { get; }
    }

    public class InputPort<T> : NodeMember<T>, IInputPort
    {
        public IProperty<Reference<Connection>> Connection { get; } = new Property<Reference<Connection>>(nameof(Connection), default);
    }

    public class OutputPort<T> : NodeMember<T>, IOutputPort
    {
        public CoreList<Reference<Connection>> Connections { get; } = [];

        IReadOnlyList<Reference<Connection>> IOutputPort.Connections => Connections;
    }

    /// <summary>An expression bound to a node port; it is saved with the port's node settings.</summary>
    public interface INodePortExpression : IExpression
    {
    }
}

namespace Beutl.NodeGraph.Nodes.Group
{
    /// <summary>A node that runs an inner graph; its ports pair by position with those of the inner graph's edges.</summary>
    public sealed class GroupNode : GraphNode
    {
        public IProperty<GraphGroup?> Group { get; } = new Property<GraphGroup?>(nameof(Group), null);

        /// <summary>The inner output that carries what comes into <paramref name="input"/> of this node.</summary>
        public IOutputPort? FindInnerInput(IInputPort input)
            => Group.Value?.Nodes.OfType<GroupInput>().FirstOrDefault()?.Items.OfType<IOutputPort>()
                .ElementAtOrDefault(Items.OfType<IInputPort>().ToList().IndexOf(input));

        /// <summary>The output of this node that carries what comes into <paramref name="input"/> of the inner graph's output node.</summary>
        public IOutputPort? FindOuterOutput(IInputPort input)
            => Group.Value?.Nodes.OfType<GroupOutput>().FirstOrDefault() is { } output
                ? Items.OfType<IOutputPort>().ElementAtOrDefault(output.Items.OfType<IInputPort>().ToList().IndexOf(input))
                : null;
    }

    /// <summary>Inside a group, hands on the values that come into the group node.</summary>
    public sealed class GroupInput : GraphNode
    {
    }

    /// <summary>Inside a group, hands its inputs out through the group node's outputs.</summary>
    public sealed class GroupOutput : GraphNode
    {
    }
}

namespace Beutl.NodeGraph.Nodes.LayerInputNode
{
    /// <summary>An output port that brings a value of the layer's objects into the graph.</summary>
    public interface ILayerInputPort : IOutputPort
    {
    }

    public sealed class LayerInputPort<T> : OutputPort<T>, ILayerInputPort
    {
    }
}

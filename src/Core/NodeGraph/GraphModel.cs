using Beutl.Engine;
using Beutl.Engine.Expressions;

namespace Beutl.NodeGraph;

/// <summary>A node graph that computes an object's values.</summary>
public class GraphModel : EngineObject
{
}

/// <summary>A node of a graph model.</summary>
public class GraphNode : EngineObject
{
}

/// <summary>A port or setting of a graph node.</summary>
public abstract class NodeMember : CoreObject
{
}

/// <summary>A node member that carries a value of type <typeparamref name="T"/>.</summary>
public class NodeMember<T> : NodeMember
{
}

/// <summary>An expression bound to a node port; it is saved with the port's node settings.</summary>
public interface INodePortExpression : IExpression
{
}

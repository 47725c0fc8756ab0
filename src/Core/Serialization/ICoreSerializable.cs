using System.Text.Json.Nodes;

namespace Beutl.Serialization;

/// <summary>A model type that the core serializer can persist; its values are found by reflection.</summary>
public interface ICoreSerializable
{
}

/// <summary>Stands in for a saved value that could not be read, keeping its JSON.</summary>
public interface IFallback
{
    JsonNode? Json { get; }
}

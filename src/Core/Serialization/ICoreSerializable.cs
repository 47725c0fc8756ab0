namespace Beutl.Serialization;

/// <summary>A model type that the core serializer can persist; its values are found by reflection.</summary>
public interface ICoreSerializable
{
}

using System.Text.Json.Nodes;

namespace Beutl;

/// <summary>An object's stored definition as crash recovery found it, kept unchanged while the object could not adopt it.</summary>
public sealed class SuppressedStorageSource(JsonObject json)
{
    public JsonObject Json { get; } = json;

    /// <summary>Whether the definition was put back into use.</summary>
    public bool WasReinstated { get; set; }
}

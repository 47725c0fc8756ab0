/*
 * Saved object templates: an object (a drawable, an element or an element set) kept as its
 * serialized document under a name, from which fresh instances are made.
 */
using System.Text.Json.Nodes;
using Beutl.Serialization;

namespace Beutl.Extensibility
{
    public sealed class ObjectTemplateItem(Guid id, string name, JsonObject json)
    {
        public Guid Id { get; } = id;

        public IProperty<string> Name { get; } = new Property<string>(nameof(Name), name);

        /// <summary>The type that the saved document names, or null when it is not known here.</summary>
        public Type? ActualType => JsonHelper.TryGetDiscriminator(json, out string? type) ? TypeFormat.ToType(type) : null;

        public static ObjectTemplateItem Create(ICoreSerializable obj, string name)
            => new(Guid.NewGuid(), name, CoreSerializer.SerializeToJsonObject(obj));

        public ICoreSerializable? CreateInstance()
            => ActualType is { } type ? (ICoreSerializable)CoreSerializer.DeserializeFromJsonObject((JsonObject)json.DeepClone(), type) : null;
    }

    /// <summary>Why an element could not be added.</summary>
    public readonly record struct ElementAddFailureId(string Value);
}

namespace Beutl.Services
{
    using Beutl.Extensibility;

    /// <summary>The user's saved object templates.</summary>
    public sealed class ObjectTemplateService
    {
        public List<ObjectTemplateItem> Items { get; } = [];
    }

    /// <summary>Shows messages to the user; the program that loads this library hands it in.</summary>
    public interface INotificationService
    {
        void ShowError(string title, string message);
    }
}

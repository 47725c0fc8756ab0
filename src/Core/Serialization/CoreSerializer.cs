using System.Text.Json;
using System.Text.Json.Nodes;
using Beutl.Animation;
using Beutl.Collections;
using Beutl.Engine.Expressions;

namespace Beutl.Serialization;

[Flags]
public enum CoreSerializationMode
{
    Read = 1,
    Save = 2,
    UndoRedo = 4,
    IgnoreAttachedObjects = 8,
    NoUri = 16,
    NotAttachToRuntime = 32,
}

public sealed class CoreSerializerOptions
{
    /// <summary>The location of the document, that relative paths in it are resolved against.</summary>
    public Uri? BaseUri { get; init; }

    public CoreSerializationMode Mode { get; init; } = CoreSerializationMode.Save;

    /// <summary>Whether members that the type does not define are kept when an object is read.</summary>
    public bool KeepUnknownMembers { get; init; } = true;

    /// <summary>Whether a member the document leaves out keeps the object's present value.</summary>
    public bool PreserveUnchangedValues { get; init; }

    /// <summary>Whether objects saved in files of their own are written into the document itself.</summary>
    public bool EmbedsCopy { get; init; }
}

/// <summary>A member that was persisted under another name in earlier files.</summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public sealed class FormerPersistedNameAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

/// <summary>
/// Writes model objects to JSON and reads them back. A document holds the object's <c>$type</c>, then
/// each of its properties and child collections under its name; a model object inside is written as a
/// nested document. Property expressions and key-frame animations follow in the <c>Expressions</c> and
/// <c>Animations</c> groups, keyed by the property's name.
/// </summary>
public static class CoreSerializer
{
    private const string TypeKey = "$type";
    private const string UriKey = "Uri";
    private const string ExpressionsKey = "Expressions";
    private const string AnimationsKey = "Animations";

    public static JsonObject SerializeToJsonObject(ICoreSerializable obj, CoreSerializerOptions? options = null)
    {
        options ??= new CoreSerializerOptions();
        var json = new JsonObject { [TypeKey] = TypeFormat.ToString(obj.GetType()) };
        foreach (var member in CoreObject.GetMembers(obj.GetType()))
        {
            json[member.Name] = member.GetValue(obj) switch
            {
                IProperty property => WriteValue(property.Value, options),
                ICoreList list => new JsonArray(list.Cast<object?>().Select(item => WriteValue(item, options)).ToArray()),
                _ => null,
            };
        }

        foreach (IExpressionProperty property in CoreObject.GetMembers(obj.GetType()).Select(member => member.GetValue(obj)).OfType<IExpressionProperty>())
        {
            if (property.Expression is { } expression)
            {
                JsonObject written = JsonSerializer.SerializeToNode(expression, expression.GetType(), JsonHelper.SerializerOptions)!.AsObject();
                written.Insert(0, TypeKey, TypeFormat.ToString(expression.GetType()));
                ((JsonObject)(json[ExpressionsKey] ??= new JsonObject()))[property.Name] = written;
            }

            if (property.GetKeyFrameAnimation() is ICoreSerializable animation)
                ((JsonObject)(json[AnimationsKey] ??= new JsonObject()))[property.Name] = SerializeToJsonObject(animation, options);
        }

        return json;
    }

    /// <summary>
    /// Serializes <paramref name="document"/> now and returns the action that writes it to the file at
    /// its <see cref="CoreObject.Uri"/>. A file already in <paramref name="used"/> was prepared earlier
    /// in the same batch and is refused.
    /// </summary>
    public static Action PrepareStoreToUri(CoreObject document, ISet<string> used)
    {
        Uri uri = document.Uri ?? throw new InvalidOperationException("The document has no Uri to store to.");
        string file = uri.LocalPath;
        if (used.Contains(file)) throw new InvalidOperationException($"'{file}' is already stored in this batch.");
        string text = SerializeToJsonObject(document, new CoreSerializerOptions { BaseUri = uri })
            .ToJsonString(JsonHelper.SerializerOptions);
        return () =>
        {
            StorageWriteTransaction.Current?.Preserve(file);
            File.WriteAllText(file, text);
        };
    }

    public static object DeserializeFromJsonObject(JsonObject json, Type type, CoreSerializerOptions? options = null)
    {
        Type actual = JsonHelper.TryGetDiscriminator(json, out string? name) && TypeFormat.ToType(name) is { } found && type.IsAssignableFrom(found)
            ? found
            : type;
        var obj = (ICoreSerializable)Activator.CreateInstance(actual)!;
        PopulateFromJsonObject(obj, json, options);
        return obj;
    }

    /// <summary>Sets the members of <paramref name="obj"/> from <paramref name="json"/>, by current or former name.</summary>
    public static void PopulateFromJsonObject(ICoreSerializable obj, JsonObject json, CoreSerializerOptions? options = null)
    {
        options ??= new CoreSerializerOptions { Mode = CoreSerializationMode.Read };
        if (obj is CoreObject core && json[UriKey] is JsonValue uriValue && uriValue.TryGetValue(out string? uriText))
        {
            core.Uri = new Uri(uriText, UriKind.RelativeOrAbsolute);
        }

        foreach (var member in CoreObject.GetMembers(obj.GetType()))
        {
            JsonNode? node = json[member.Name];
            if (node is null && !json.ContainsKey(member.Name))
            {
                string? former = member.GetCustomAttributes(typeof(FormerPersistedNameAttribute), false)
                    .Cast<FormerPersistedNameAttribute>().Select(a => a.Name).FirstOrDefault(json.ContainsKey);
                if (former is null)
                {
                    continue;
                }

                node = json[former];
            }

            switch (member.GetValue(obj))
            {
                case IProperty property:
                    property.Value = ReadValue(node, property.ValueType, options);
                    break;
                case ICoreList list when node is JsonArray array:
                    list.Clear();
                    foreach (JsonNode? item in array) list.Add(ReadValue(item, list.ItemType, options));
                    break;
            }
        }

        foreach (IExpressionProperty property in CoreObject.GetMembers(obj.GetType()).Select(member => member.GetValue(obj)).OfType<IExpressionProperty>())
        {
            if (json[ExpressionsKey]?[property.Name] is JsonObject expression && JsonHelper.TryGetDiscriminator(expression, out string? name)
                && TypeFormat.ToType(name) is { } type && typeof(IExpression).IsAssignableFrom(type))
            {
                property.Expression = (IExpression?)expression.Deserialize(type, JsonHelper.SerializerOptions);
            }

            if (json[AnimationsKey]?[property.Name] is JsonObject animation && property is IAnimatablePropertyAdapter animatable)
                animatable.Animation = (IKeyFrameAnimation?)ReadValue(animation, typeof(KeyFrameAnimation<>).MakeGenericType(property.ValueType), options);
        }
    }

    /// <summary>
    /// Calls <paramref name="visitor"/> for <paramref name="root"/> and every value below it (property
    /// values, expressions and list items); a collection root is visited item by item. Returns true as
    /// soon as a call returns true.
    /// </summary>
    public static bool Visit(object? root, Func<CoreSerializationVisit, bool> visitor)
    {
        bool found = false;
        Visit(root, visit =>
        {
            found = visitor(visit);
            return found ? CoreSerializationVisitAction.Stop : CoreSerializationVisitAction.Continue;
        });
        return found;
    }

    /// <summary>Like the other form, but each call may skip what lies below the value it is given.</summary>
    public static void Visit(object? root, Func<CoreSerializationVisit, CoreSerializationVisitAction> visitor)
    {
        if (root is IEnumerable<object?> roots and not ICoreSerializable)
        {
            foreach (object? item in roots)
            {
                if (!VisitValue(item, null, visitor)) return;
            }
        }
        else
        {
            VisitValue(root, null, visitor);
        }
    }

    // False once a call has asked to stop. A value already among its own ancestors is visited but
    // not walked again, so a reference cycle ends.
    private static bool VisitValue(object? value, CoreSerializationVisit? parent, Func<CoreSerializationVisit, CoreSerializationVisitAction> visitor)
    {
        if (value is null) return true;
        var visit = new CoreSerializationVisit(value, parent);
        switch (visitor(visit))
        {
            case CoreSerializationVisitAction.Stop:
                return false;
            case CoreSerializationVisitAction.SkipValue:
                return true;
        }

        if (value is not ICoreSerializable)
        {
            return true;
        }

        for (CoreSerializationVisit? ancestor = parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            if (ReferenceEquals(ancestor.Value, value)) return true;
        }

        foreach (var member in CoreObject.GetMembers(value.GetType()))
        {
            IEnumerable<object?> children = member.GetValue(value) switch
            {
                IExpressionProperty property => [property.Value, property.Expression],
                IProperty property => [property.Value],
                ICoreList list => list.Cast<object?>(),
                _ => [],
            };
            foreach (object? child in children)
            {
                if (!VisitValue(child, visit, visitor)) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Files written while times were <see cref="TimeSpan"/> name it as a type argument (e.g. of a
    /// key-frame animation); those arguments are renamed to <see cref="MediaTime"/>, which the model
    /// holds times as now.
    /// </summary>
    public static void RenameTimeSpanTypeArguments(JsonNode? node)
    {
        string timeSpan = TypeFormat.ToString(typeof(TimeSpan));
        string mediaTime = TypeFormat.ToString(typeof(MediaTime));
        switch (node)
        {
            case JsonObject obj:
                if (JsonHelper.TryGetDiscriminator(obj, out string? name) && name.Contains('<') && name.Contains(timeSpan))
                {
                    obj[TypeKey] = name.Replace(timeSpan, mediaTime);
                }

                foreach (var pair in obj.ToArray()) RenameTimeSpanTypeArguments(pair.Value);
                break;
            case JsonArray array:
                foreach (JsonNode? item in array) RenameTimeSpanTypeArguments(item);
                break;
        }
    }

    private static JsonNode? WriteValue(object? value, CoreSerializerOptions options) => value switch
    {
        null => null,
        ICoreSerializable obj => SerializeToJsonObject(obj, options),
        _ => JsonSerializer.SerializeToNode(value, value.GetType(), JsonHelper.SerializerOptions),
    };

    private static object? ReadValue(JsonNode? node, Type type, CoreSerializerOptions options) => node switch
    {
        null => null,
        JsonObject obj when typeof(ICoreSerializable).IsAssignableFrom(type) || JsonHelper.TryGetDiscriminator(obj, out _)
            => DeserializeFromJsonObject(obj, type, options),
        _ => node.Deserialize(type, JsonHelper.SerializerOptions),
    };
}

/// <summary>One value met by <see cref="CoreSerializer.Visit(object?, Func{CoreSerializationVisit, bool})"/>, with the visit of the object that holds it.</summary>
public sealed class CoreSerializationVisit(object value, CoreSerializationVisit? parent)
{
    public object Value { get; } = value;

    public CoreSerializationVisit? Parent { get; } = parent;
}

public enum CoreSerializationVisitAction
{
    Continue,
    SkipValue,
    Stop,
}

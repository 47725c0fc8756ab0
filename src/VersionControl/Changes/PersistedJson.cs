/*
 * Parses saved documents into JsonNode trees and compares them structurally: object members match
 * by key in any order, arrays match position by position, numbers match by numeric value, and
 * $type members match by the type they resolve to. IdentityItems indexes a collection's objects by
 * their Guid Id. PersistedType reads an object's $type discriminator and gives a short display
 * name. PersistedMembers pairs members across two versions of an object by following
 * FormerPersistedNameAttribute renames, and looks up member value types and per-type default
 * documents. The rename maps and default documents are cached per Type in ConditionalWeakTables,
 * so each type is reflected over at most once while it stays loaded.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Beutl.Serialization;

namespace Beutl.Editor.VersionControl.Changes;

/// <summary>
/// Reads and compares the JSON documents of the persisted files.
/// </summary>
internal static class PersistedJson
{
    /// <summary>
    /// Only a string that Guid.TryParse accepts counts as an identity. Equal with ignoreIds skips
    /// this member at every depth.
    /// </summary>
    public const string IdKey = "Id";
    public const string TypeKey = "$type";

    private static readonly JsonSerializerOptions s_compact = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Parses a JSON document, or returns null when the bytes are not valid JSON.
    /// </summary>
    public static JsonNode? TryParse(byte[] bytes)
    {
        ReadOnlySpan<byte> span = bytes;
        // Strips a UTF-8 byte order mark so that files saved with one still parse.
        if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF)
            span = span[3..];

        try
        {
            JsonNode? node = JsonNode.Parse(span);
            // Runs inside the try, so a failure while building child nodes yields null here rather
            // than escaping to a later reader of the tree.
            Materialize(node);
            return node;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses a project file and normalizes the spelling of its TimeSpan type arguments.
    /// </summary>
    public static JsonObject? TryParseProjectFile(byte[] bytes)
    {
        if (TryParse(bytes) is not JsonObject root) return null;
        CoreSerializer.RenameTimeSpanTypeArguments(root);
        return root;
    }

    /// <summary>
    /// Structurally equal, optionally ignoring identities. <c>$type</c> is compared
    /// by the type it resolves to when the spellings differ.
    /// </summary>
    public static bool Equal(JsonNode? a, JsonNode? b, bool ignoreIds = false)
    {
        // Also covers both being null; if only one is null, no case matches and the result is
        // false.
        if (ReferenceEquals(a, b)) return true;

        switch (a)
        {
            case JsonObject ao when b is JsonObject bo:
                return ObjectsEqual(ao, bo, ignoreIds);
            case JsonArray aa when b is JsonArray ba:
                // Arrays are ordered, so [1,2] and [2,1] differ.
                if (aa.Count != ba.Count) return false;
                for (int i = 0; i < aa.Count; i++)
                {
                    if (!Equal(aa[i], ba[i], ignoreIds)) return false;
                }
                return true;
            case JsonValue av when b is JsonValue bv:
                return ValuesEqual(av, bv);
            default:
                return false;
        }
    }

    public static bool TypeNamesEqual(JsonNode? a, JsonNode? b)
    {
        if (a is not JsonValue av
            || !av.TryGetValue(out string? an)
            || b is not JsonValue bv
            || !bv.TryGetValue(out string? bn))
        {
            // A missing or non-string $type falls back to plain structural equality, with
            // identities compared.
            return Equal(a, b);
        }

        if (string.Equals(an, bn, StringComparison.Ordinal)) return true;

        // Each spelling is resolved only after the cheap ordinal check fails. If the first name
        // does not resolve, the result is false even when the second one resolves.
        Type? type = TypeFormat.ToType(an);
        return type is not null && type == TypeFormat.ToType(bn);
    }

    /// <summary>
    /// Member names of both documents: those of the new document, then those only the
    /// old document has.
    /// </summary>
    public static IEnumerable<string> MemberNames(JsonObject? oldObject, JsonObject? newObject)
    {
        if (newObject is not null)
        {
            foreach (var pair in newObject) yield return pair.Key;
        }

        if (oldObject is not null)
        {
            foreach (var pair in oldObject)
            {
                // Skips keys already yielded from the new object, so each name appears once.
                // New-document order comes first.
                if (newObject?.ContainsKey(pair.Key) != true) yield return pair.Key;
            }
        }
    }

    public static JsonNode? Get(JsonObject? obj, string key)
    {
        return obj is not null && key is not null ? obj[key] : null;
    }

    public static bool TryGetId(JsonObject obj, out Guid id)
    {
        id = default;
        return obj.TryGetPropertyValue(IdKey, out JsonNode? idNode)
               && idNode is JsonValue idValue
               && idValue.TryGetValue(out string? idString)
               && Guid.TryParse(idString, out id);
    }

    /// <summary>Null when the document has no such string member.</summary>
    public static string? GetString(JsonObject obj, string name)
    {
        return obj[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
    }

    public static bool GetBoolean(JsonObject obj, string name)
    {
        // Only a JSON true counts. A string "true", a number or a missing member all give false.
        return obj[name] is JsonValue value && value.GetValueKind() == JsonValueKind.True;
    }

    public static bool IsString(JsonNode? node)
    {
        return node is JsonValue value && value.GetValueKind() == JsonValueKind.String;
    }

    public static MediaTime? ReadTime(JsonNode? node)
    {
        return TryReadValue(node, typeof(MediaTime), out object? value) && value is MediaTime time ? time : null;
    }

    /// <summary>
    /// Deserializes a scalar node into a CLR value. Nodes that cannot be read this way
    /// (a missing member, an object or an array at a scalar position) return false.
    /// </summary>
    public static bool TryReadValue(JsonNode? node, Type type, out object? value)
    {
        value = null;
        // Reference types other than string are refused. Nullable value types pass, because they
        // are value types.
        if (node is not JsonValue || (!type.IsValueType && type != typeof(string))) return false;

        try
        {
            value = JsonSerializer.Deserialize(node, type, JsonHelper.SerializerOptions);
            return true;
        }
        catch (Exception)
        {
            // Any failure from the serializer, not only JsonException, is reported as false with
            // value left null.
            return false;
        }
    }

    /// <summary>The text of a scalar, otherwise a compact rendering.</summary>
    public static string ToText(JsonNode? node)
    {
        // Strings come back without quotes; numbers, booleans, objects and arrays come back as
        // compact JSON, e.g. 1.5 gives "1.5".
        return node is JsonValue value && value.TryGetValue(out string? text) ? text : ToCompactJson(node);
    }

    /// <summary>
    /// Single line JSON with relaxed escaping; a missing or JSON null node gives "null".
    /// </summary>
    public static string ToCompactJson(JsonNode? node)
    {
        return node?.ToJsonString(s_compact) ?? "null";
    }

    // Walks the whole tree so that every node is created up front.
    private static void Materialize(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var pair in obj) Materialize(pair.Value);
                break;
            case JsonArray array:
                foreach (var item in array) Materialize(item);
                break;
        }
    }

    private static bool ObjectsEqual(JsonObject a, JsonObject b, bool ignoreIds)
    {
        int common = 0;
        foreach (var (key, value) in a)
        {
            if (ignoreIds && key == IdKey) continue;
            if (!b.TryGetPropertyValue(key, out JsonNode? other)) return false;

            // Nested calls carry ignoreIds down, so Id members are ignored at every depth.
            bool same = key == TypeKey ? TypeNamesEqual(value, other) : Equal(value, other, ignoreIds);
            if (!same) return false;
            common++;
        }

        // Every key of a was found in b, so the counts are equal only when b has no extra keys.
        // Example: a {Id,X:1}, b {Id,X:1,Y:2} with ignoreIds gives common 1 and total 2, so false.
        int total = ignoreIds && b.ContainsKey(IdKey) ? b.Count - 1 : b.Count;
        return common == total;
    }

    private static bool ValuesEqual(JsonValue a, JsonValue b)
    {
        JsonValueKind kind = a.GetValueKind();
        if (kind != b.GetValueKind()) return false;

        // True, False and Null carry no payload, so matching kinds are enough for them.
        return kind switch
        {
            JsonValueKind.String => string.Equals(a.GetValue<string>(), b.GetValue<string>(), StringComparison.Ordinal),
            JsonValueKind.Number => NumbersEqual(a.ToJsonString(), b.ToJsonString()),
            _ => true,
        };
    }

    /// <summary>Compared as numbers rather than as text, so "1" and "1.0" are one value.</summary>
    private static bool NumbersEqual(string a, string b)
    {
        if (string.Equals(a, b, StringComparison.Ordinal)) return true;

        // NumberStyles.Float accepts exponents, so "1e2" and "100" both parse to 100 and compare
        // equal. decimal keeps exact digits where double would round, so values it tells apart
        // differ.
        if (decimal.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal da)
            && decimal.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal db)
            && da != db)
        {
            return false;
        }

        // Reached when decimal finds the values equal, since it rounds magnitudes below about 1e-28
        // ("1e-30" and "2e-30" both give 0), or when a value is outside its range of about 7.9e28.
        // Example: "1e30" and "1000000000000000000000000000000" both fail as decimal and compare
        // equal as double.
        return double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
               && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
               && x.Equals(y);
    }
}

/// <summary>
/// A collection's objects in the order their identities appear, with each identity's position.
/// </summary>
internal readonly record struct IdentityItems(
    List<(Guid Id, JsonObject Object)> Items,
    Dictionary<Guid, int> Positions)
{
    public static IdentityItems Of(JsonArray? array)
    {
        // A null array gives empty Items and Positions.
        var items = new List<(Guid Id, JsonObject Object)>(array?.Count ?? 0);
        var positions = new Dictionary<Guid, int>(array?.Count ?? 0);
        foreach (var node in array ?? (IEnumerable<JsonNode?>)Array.Empty<JsonNode?>())
        {
            // Non-objects and objects without a parseable Id are left out, so positions count only
            // the kept items.
            if (node is not JsonObject obj || !PersistedJson.TryGetId(obj, out var id)) continue;
            // A repeated identity keeps its first occurrence. Example: [A, "x", B, A] gives Items
            // [A, B] and Positions A→0, B→1.
            if (!positions.TryAdd(id, items.Count)) continue;
            items.Add((id, obj));
        }
        return new IdentityItems(items, positions);
    }
}

/// <summary>
/// A serialized object's $type, read from the document.
/// </summary>
internal readonly record struct PersistedType(Type? Type, string? Name)
{
    /// <summary>
    /// The object's type, falling back to the declared one for objects that carry no $type.
    /// </summary>
    public static PersistedType Of(JsonObject obj, Type? declaredType = null)
    {
        // When a discriminator is present, its name is kept even if it resolves to no type.
        // Without one, Name is null and the declared type is used.
        return JsonHelper.TryGetDiscriminator(obj, out string? name)
            ? new PersistedType(TypeFormat.ToType(name), name)
            : new PersistedType(declaredType, null);
    }

    /// <summary>
    /// Whether both refer to the same type. When neither type resolves, the names are compared.
    /// </summary>
    public bool IsSameAs(PersistedType other)
    {
        // If exactly one side resolved, the result is false. Two unresolved sides with null names
        // count as the same.
        if (Type is null && other.Type is null)
        {
            return string.Equals(Name, other.Name, StringComparison.Ordinal);
        }
        return Type == other.Type;
    }

    public string DisplayName
    {
        get
        {
            if (Type is null) return SimpleName(Name);

            string name = TypeDisplayHelpers.GetLocalizedName(Type);
            // Cuts the arity suffix of a generic name, e.g. "List`1" becomes "List". The i > 0
            // check keeps a name that starts with a backtick whole.
            int i = Type.IsGenericType ? name.IndexOf('`') : -1;
            return i > 0 ? name[..i] : name;
        }
    }

    public static string SimpleName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return string.Empty;

        // Generic arguments are dropped, then the part after the last ':', '.' or ']' is kept.
        // Example: "[Asm]Ns.Foo<Bar.Baz>" gives head "[Asm]Ns.Foo" and result "Foo".
        int i = name.IndexOf('<');
        string head = i < 0 ? name : name[..i];
        int j = head.LastIndexOfAny([':', '.', ']']) + 1;
        // If the head ends with a separator or is empty (a name starting with '<'), the full name
        // is returned unchanged.
        return j >= head.Length ? name : head[j..];
    }
}

/// <summary>
/// Member names, values and defaults of serialized objects, as CoreSerializer decides them.
/// </summary>
internal static class PersistedMembers
{
    /// <summary>
    /// Member pairs to compare, keyed by the names the current type defines. A member
    /// found under a former persisted name is paired with its current name.
    /// </summary>
    public static IEnumerable<(string Name, string? OldName, string? NewName)> PairMembers(
        JsonObject? oldObject, JsonObject? newObject, Type? type)
    {
        // Without a type, no renames are known, and every name pairs only with itself.
        FormerNames formerNames = type is not null ? s_formerNames.GetValue(type, CreateFormerNames) : FormerNames.None;
        var paired = new HashSet<string>(StringComparer.Ordinal);
        foreach (string name in PersistedJson.MemberNames(oldObject, newObject))
        {
            // Maps a former name to the current one, so both spellings land on one key. Example:
            // old {"Before":1}, new {"After":2}, where After lists Before as a former name.
            // "After" yields ("After","Before","After"), and "Before" then maps to "After" and is
            // skipped.
            string key = formerNames.CurrentNames.GetValueOrDefault(name, name);
            if (!paired.Add(key)) continue;

            // Each side may carry the member under a former name.
            yield return (key, formerNames.FindKey(oldObject, key), formerNames.FindKey(newObject, key));
        }
    }

    /// <summary>
    /// The public instance property declared on the type or its nearest base type, or null
    /// when it is missing or ambiguous.
    /// </summary>
    public static PropertyInfo? FindProperty(Type type, string name)
    {
        // Searching one level at a time with DeclaredOnly lets a property redeclared on a derived
        // type win over the base type's declaration.
        for (Type? current = type; current is not null; current = current.BaseType)
        {
            try
            {
                var property = current.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (property is not null) return property;
            }
            catch (AmbiguousMatchException)
            {
                // Ambiguity at one level stops the search instead of falling through to a base
                // type.
                return null;
            }
        }
        return null;
    }

    /// <summary>The member's localized name, falling back to its key.</summary>
    public static string DisplayName(Type owner, string member)
    {
        return FindProperty(owner, member) is { } property ? TypeDisplayHelpers.GetLocalizedName(property) : member;
    }

    /// <summary>
    /// The member's underlying value type: the argument of an IProperty{T} declaration,
    /// or the property type itself. Null when neither shape applies.
    /// </summary>
    public static Type? ValueType(Type owner, string member)
    {
        if (FindProperty(owner, member) is not { } property) return null;

        Type type = property.PropertyType;
        // Checks the declared type first, then implemented interfaces. A non-generic IProperty
        // with no typed interface gives null. Any other property gives its own type.
        if (IsGenericProperty(type)) return type.GetGenericArguments()[0];
        foreach (Type iface in type.GetInterfaces())
        {
            if (IsGenericProperty(iface)) return iface.GetGenericArguments()[0];
        }
        return typeof(IProperty).IsAssignableFrom(type) ? null : type;
    }

    /// <summary>
    /// The single type argument of the member's value type, or null when it has none
    /// or the member does not exist on the type.
    /// </summary>
    public static Type? ItemType(Type owner, string member)
    {
        // Exactly one type argument is required. List<Foo> gives Foo, while a two-argument
        // Dictionary or a non-generic type gives null.
        return ValueType(owner, member) is { IsGenericType: true } value
               && value.GetGenericArguments() is [{ } item]
            ? item
            : null;
    }

    /// <summary>A serializable object's defaults, or null when it cannot be serialized bare.</summary>
    public static JsonObject? GetDefaults(Type type)
    {
        // The wrapper lets a null result be cached too, so types that cannot be defaulted are not
        // retried. The cached JsonObject itself is returned, so any change to it is seen by later
        // callers.
        return s_defaults.GetValue(type, t => new DefaultMembers(CreateDefaults(t))).Json;
    }

    private static bool IsGenericProperty(Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IProperty<>);

    private static JsonObject? CreateDefaults(Type type)
    {
        // Requires a concrete, closed ICoreSerializable type with a public parameterless
        // constructor, so that Activator.CreateInstance can build it.
        if (!typeof(ICoreSerializable).IsAssignableFrom(type) || type.IsAbstract || type.ContainsGenericParameters
            || type.GetConstructor(Type.EmptyTypes) is null)
        {
            return null;
        }

        try
        {
            var instance = (ICoreSerializable)Activator.CreateInstance(type)!;
            try
            {
                // Going through a JSON string and back yields a new tree that shares no nodes with
                // the serializer's result.
                return JsonNode.Parse(CoreSerializer.SerializeToJsonObject(instance).ToJsonString()) as JsonObject;
            }
            finally
            {
                (instance as IDisposable)?.Dispose();
            }
        }
        catch (Exception)
        {
            // A throwing constructor, serializer or Dispose also yields null, and that null is
            // then cached.
            return null;
        }
    }

    private static readonly ConditionalWeakTable<Type, DefaultMembers> s_defaults = new();

    private sealed class DefaultMembers
    {
        public DefaultMembers(JsonObject? json) => Json = json;
        public JsonObject? Json { get; }
    }

    /// <summary>Each type's former member names, mapped to the current ones.</summary>
    private static readonly ConditionalWeakTable<Type, FormerNames> s_formerNames = new();

    private sealed class FormerNames
    {
        public static readonly FormerNames None = new([], []);

        /// <summary>
        /// Maps each current property name to its former names in attribute order. CurrentNames
        /// holds the reverse, from former name to current name.
        /// </summary>
        private Dictionary<string, string[]> _formerKeys;

        public FormerNames(Dictionary<string, string> currentNames, Dictionary<string, string[]> formerKeys)
        {
            CurrentNames = currentNames;
            _formerKeys = formerKeys;
        }

        public Dictionary<string, string> CurrentNames { get; }

        /// <summary>The name the object carries for the member, current or former, or null.</summary>
        public string? FindKey(JsonObject? obj, string name)
        {
            if (obj is null)
            {
                return null;
            }

            // The current name wins when an object carries both it and a former name.
            if (obj.ContainsKey(name)) return name;
            foreach (string former in _formerKeys.GetValueOrDefault(name) ?? [])
            {
                if (obj.ContainsKey(former)) return former;
            }
            return null;
        }
    }

    /// <summary>Collects the former persisted names declared on the type's properties.</summary>
    private static FormerNames CreateFormerNames(Type type)
    {
        Dictionary<string, string> currentNames = new(StringComparer.Ordinal);
        Dictionary<string, string[]> formerKeys = new(StringComparer.Ordinal);
        HashSet<string> seenProperties = new(StringComparer.Ordinal);
        for (Type? current = type; current is not null; current = current.BaseType)
        {
            foreach (PropertyInfo property in current.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                // Properties are read from the most derived type first, so a redeclared property's
                // attributes hide those on the base property.
                if (!seenProperties.Add(property.Name)) continue;

                string[] formerNames;
                try
                {
                    // Attributes are read with inherit false, so only those on this declaration
                    // count. Empty names are dropped, and an attribute that fails to load skips
                    // the property.
                    formerNames = property.GetCustomAttributes<FormerPersistedNameAttribute>(false)
                        .Select(attribute => attribute.Name)
                        .Where(name => name.Length > 0)
                        .ToArray();
                }
                catch (Exception)
                {
                    continue;
                }

                if (formerNames.Length == 0) continue;
                formerKeys[property.Name] = formerNames;
                foreach (string formerName in formerNames)
                {
                    // When two properties claim the same former name, the first one seen keeps it.
                    currentNames.TryAdd(formerName, property.Name);
                }
            }
        }
        // Types with no renames share the single empty None instance.
        return currentNames.Count == 0 ? FormerNames.None : new FormerNames(currentNames, formerKeys);
    }
}

/*
 * Turns types into persisted names and back. ToString writes the assembly name in brackets, then
 * the namespace before a colon, then generic arguments by recursion. ToType hands the text to
 * Parse, which cuts it at the first '<', ',' or '>' and recurses into each argument. Resolve then
 * looks up the head in the named loaded assembly, and failing that in any loaded assembly. Names
 * that do not parse or do not resolve give null.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text;

namespace Beutl;

/// <summary>
/// The persisted name of a type: <c>[Assembly]Namespace:Name</c>, with generic arguments in angle brackets,
/// e.g. <c>[Editor]Beutl.ProjectSystem:Scene</c>.
/// </summary>
public static class TypeFormat
{
    public static string ToString(Type type)
    {
        var builder = new StringBuilder();
        builder.Append('[').Append(type.Assembly.GetName().Name).Append(']');
        if (type.Namespace is { } ns) builder.Append(ns).Append(':');
        // Generic names carry a backtick and arity, as in List`1. Only the part before the
        // backtick is kept, and Resolve adds the arity back from the argument count.
        string name = type.IsGenericType ? type.Name[..type.Name.IndexOf('`')] : type.Name;
        // A nested type is written as Outer+Inner after the namespace.
        builder.Append(type.IsNested ? $"{type.DeclaringType!.Name}+{name}" : name);
        if (type.IsGenericType)
        {
            builder.Append('<').AppendJoin(',', type.GetGenericArguments().Select(ToString)).Append('>');
        }

        return builder.ToString();
    }

    /// <summary>The type a persisted name stands for, or null when it names none that is loaded.</summary>
    public static Type? ToType(string name)
    {
        try
        {
            // The whole trimmed text must be used up, so trailing text such as an extra '>' gives
            // null.
            return Parse(name.AsSpan().Trim(), out int used) is { } type && used == name.Trim().Length ? type : null;
        }
        catch (Exception ex) when (ex is ArgumentException or TypeLoadException or FileNotFoundException or FileLoadException)
        {
            return null;
        }
    }

    private static Type? Parse(ReadOnlySpan<char> text, out int used)
    {
        // For "[A]N:List<[A]N:Item>" the head is "[A]N:List". The argument is parsed from after
        // the '<', and the '>' ends the list; used counts every character consumed.
        int end = text.IndexOfAny('<', ',', '>');
        if (end < 0) end = text.Length;
        string head = text[..end].ToString();
        var arguments = new List<Type?>();
        used = end;
        if (end < text.Length && text[end] == '<')
        {
            used++;
            while (true)
            {
                arguments.Add(Parse(text[used..], out int length));
                used += length;
                // Text that ends inside an argument list is refused.
                if (used >= text.Length) return null;
                char separator = text[used++];
                if (separator == '>') break;
                if (separator != ',') return null;
            }
        }

        if (arguments.Any(argument => argument is null)) return null;
        Type? type = Resolve(head, arguments.Count);
        return type is not null && arguments.Count > 0 ? type.MakeGenericType(arguments.ToArray()!) : type;
    }

    private static Type? Resolve(string head, int arity)
    {
        string? assembly = null;
        if (head.StartsWith('['))
        {
            int close = head.IndexOf(']');
            if (close < 0) return null;
            assembly = head[1..close];
            head = head[(close + 1)..];
        }

        // Colons become dots and the arity suffix is added, so "N:List" with one argument looks up
        // "N.List`1".
        string fullName = head.Replace(':', '.') + (arity > 0 ? $"`{arity}" : "");
        if (assembly is not null)
        {
            Assembly? loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assembly);
            if (loaded?.GetType(fullName) is { } found) return found;
        }

        // Type.GetType with no assembly name searches the calling and core assemblies. After that,
        // every loaded assembly is tried in turn.
        return Type.GetType(fullName)
               ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t is not null);
    }
}

/// <summary>The names shown for types and their members.</summary>
public static class TypeDisplayHelpers
{
    /// <summary>
    /// Uses the name from a DisplayAttribute, which may be localized, and falls back to the bare
    /// type name.
    /// </summary>
    public static string GetLocalizedName(Type type) =>
        type.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? type.Name;

    public static string GetLocalizedName(MemberInfo member) =>
        member.GetCustomAttribute<DisplayAttribute>()?.GetName() ?? member.Name;
}

using System.Text.Json;

namespace Beutl.Serialization;

/// <summary>Makes the URIs that saved documents use for files and embedded data.</summary>
public static class UriHelper
{
    public static Uri CreateFromPath(string path) => new(Path.GetFullPath(path));

    public static Uri CreateBase64DataUri(string mediaType, byte[] data)
        => new($"data:{mediaType};base64,{Convert.ToBase64String(data)}");

    /// <summary>
    /// Reads a file reference as a document saved it: an absolute URI, an absolute path, or a path
    /// relative to the document at <paramref name="baseUri"/>. Text that is none of these is refused
    /// with a <see cref="JsonException"/>.
    /// </summary>
    public static Uri ResolvePersistedReference(string text, Uri? baseUri)
    {
        if (Path.IsPathFullyQualified(text)) return CreateFromPath(text);
        if (Uri.TryCreate(text, UriKind.Absolute, out Uri? absolute)) return absolute;
        if (baseUri is not null && Uri.TryCreate(baseUri, text, out Uri? relative)) return relative;
        throw new JsonException($"'{text}' is not a file reference.");
    }
}

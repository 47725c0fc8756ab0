using Beutl.Media.Decoding;

namespace Beutl.Editor.Services;

/// <summary>Tells media files apart by their extension patterns, such as <c>*.png</c>.</summary>
internal static class MediaFileMatcher
{
    public static IReadOnlyList<string> ImagePatterns { get; } =
        ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp", "*.heic", "*.heif", "*.ico", "*.wbmp"];

    public static bool IsImage(string path) => Matches(path, ImagePatterns);

    /// <summary>True when the file's extension is one of the patterns, ignoring case.</summary>
    public static bool Matches(string path, IEnumerable<string> patterns)
        => patterns.Select(DecoderFileExtensions.Normalize)
            .Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}

using SkiaSharp;

namespace Beutl.Media;

/// <summary>A font family, by name.</summary>
public sealed record FontFamily(string Name);

/// <summary>The fonts the editor can draw with; reading font files hands on to SkiaSharp's font manager.</summary>
public sealed class FontManager
{
    public static FontManager Instance { get; } = new();

    /// <summary>The family a font file belongs to, or null when the file is no font.</summary>
    public string? ReadFamilyName(string file)
    {
        using SKTypeface? typeface = SKFontManager.Default.CreateTypeface(file);
        return typeface?.FamilyName;
    }
}

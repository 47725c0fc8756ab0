/*
 * Holds a size in whole pixels that JSON stores as comma-separated text. The converter writes the
 * ToString form and reads it with Parse, so a size such as 1920 by 1080 is saved as "1920,1080".
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Beutl.Graphics;

namespace Beutl.Media;

/// <summary>A size in whole pixels; saved documents hold it as <c>"width,height"</c>.</summary>
[JsonConverter(typeof(PixelSizeJsonConverter))]
public readonly record struct PixelSize(int Width, int Height)
{
    /// <summary>
    /// The invariant culture keeps the text the same whatever the current culture is, so Parse can
    /// read it back.
    /// </summary>
    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Width},{Height}");

    /// <summary>The size in scene units at <paramref name="scale"/> pixels per unit.</summary>
    public Size ToSize(float scale) => new(Width / scale, Height / scale);

    public static PixelSize Parse(string text)
    {
        string[] parts = text.Split(',');
        // Exactly one comma is required, so "1920" or "1,2,3" fails here rather than in int.Parse.
        if (parts.Length != 2) throw new FormatException($"'{text}' is not a pixel size.");
        return new PixelSize(int.Parse(parts[0], CultureInfo.InvariantCulture), int.Parse(parts[1], CultureInfo.InvariantCulture));
    }
}

internal sealed class PixelSizeJsonConverter : JsonConverter<PixelSize>
{
    /// <summary>
    /// A JSON null becomes a JsonException instead of reaching Parse as null.
    /// </summary>
    public override PixelSize Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        PixelSize.Parse(reader.GetString() ?? throw new JsonException());

    public override void Write(Utf8JsonWriter writer, PixelSize value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}

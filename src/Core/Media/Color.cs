/*
 * Holds an ARGB colour and turns it into hex text and back. The JSON converter writes the ToString
 * form and reads it back through Parse, so a saved colour comes back unchanged.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Beutl.Media;

/// <summary>A colour with 8-bit alpha, red, green and blue; saved as "#AARRGGBB" text.</summary>
[JsonConverter(typeof(ColorJsonConverter))]
public readonly record struct Color(byte A, byte R, byte G, byte B)
{
    public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);

    /// <summary>
    /// Alpha is fixed at 255, so six-digit text gives an opaque colour.
    /// </summary>
    public static Color FromRgb(byte r, byte g, byte b) => new(255, r, g, b);

    public override string ToString() => $"#{A:X2}{R:X2}{G:X2}{B:X2}";

    /// <summary>Reads "#RRGGBB" or "#AARRGGBB".</summary>
    public static Color Parse(string text)
    {
        ReadOnlySpan<char> hex = text.AsSpan().TrimStart('#');
        // All the hex digits are parsed before the length is checked, so a wrong length can fail
        // here or in the switch.
        uint value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // For example, "#80FF0000" parses to 0x80FF0000, giving A=0x80, R=0xFF, G=0 and B=0. Each
        // byte cast keeps only the low eight bits of its shift.
        return hex.Length switch
        {
            6 => FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value),
            8 => FromArgb((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value),
            _ => throw new FormatException($"'{text}' is not a colour."),
        };
    }
}

internal sealed class ColorJsonConverter : JsonConverter<Color>
{
    public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        Color.Parse(reader.GetString()!);

    public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}

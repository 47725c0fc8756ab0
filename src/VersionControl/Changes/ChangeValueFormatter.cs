/*
 * Turns persisted JSON values into short display values for the version change list. Format tries
 * three things in order: the display name of an object's persisted type, then the node read as the
 * given type and formatted by TryFormat, and finally the node's raw text. Text output is cut to 80
 * characters. FormatChange and FormatEasingChange format both sides and pass them to Distinguish.
 * When the two results compare equal but both nodes exist, Distinguish re-renders them from raw
 * text or compact JSON through TextPair, so the difference becomes visible. Time and Text are the
 * shared builders that apply the time format and truncation.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Beutl.Language;
using Beutl.Media;

namespace Beutl.Editor.VersionControl.Changes;

/// <summary>
/// プロジェクトの値をバージョン管理の変更一覧に表示するための短い文字列に整形する。
/// </summary>
internal static class ChangeValueFormatter
{
    /// <summary>
    /// Longest displayed text. A longer string keeps 79 characters plus an ellipsis, so the result
    /// is still exactly 80 characters.
    /// </summary>
    private const int MaxTextLength = 80;

    public static ProjectChangeValue None => new(Strings.VersionChange_None);

    /// <summary>
    /// 永続化用のノードを、種類に応じた短い文字列に整形する。
    /// </summary>
    public static ProjectChangeValue Format(JsonNode? node, Type? valueType)
    {
        if (node is null)
            return None;

        // Objects carrying an "Id" or "$type" key are shown by their type's display name, but only
        // when that name resolves and is non-empty; otherwise they fall through to value reading.
        if (node is JsonObject obj
            && (obj.ContainsKey("Id") || obj.ContainsKey("$type"))
            && PersistedType.Of(obj, valueType) is { DisplayName: { Length: > 0 } displayName })
        {
            return new ProjectChangeValue(displayName);
        }

        // Nullable types are read as their underlying type, so a node for int? is read as int.
        var valueTypeForRead = valueType is null ? null : Nullable.GetUnderlyingType(valueType) ?? valueType;
        if (valueTypeForRead is not null && PersistedJson.TryReadValue(node, valueTypeForRead, out var value))
        {
            // TryFormat returns null for unsupported types and on overflow, and both cases fall
            // through to the raw JSON text.
            if (TryFormat(value) is { } formatted)
                return formatted;
        }

        return Text(PersistedJson.ToText(node));
    }

    /// <summary>
    /// 新旧の値を整形して返す。整形結果が同じだが値が異なる場合は、差異の位置から表示する。
    /// </summary>
    public static (ProjectChangeValue Old, ProjectChangeValue New) FormatChange(
        JsonNode? oldNode, JsonNode? newNode, Type? valueType)
    {
        return Distinguish(Format(oldNode, valueType), Format(newNode, valueType), oldNode, newNode);
    }

    /// <summary>
    /// イージングの変更を整形する。曲線の中には同じに表示されるものがあるため、同様に常に差を表示する。
    /// </summary>
    public static (ProjectChangeValue Old, ProjectChangeValue New) FormatEasingChange(
        JsonNode? oldNode, JsonNode? newNode)
    {
        return Distinguish(FormatEasing(oldNode), FormatEasing(newNode), oldNode, newNode);
    }

    /// <summary>
    /// イージングを整形する。ベジェ曲線の制御点も表示する。
    /// </summary>
    public static ProjectChangeValue FormatEasing(JsonNode? easing)
    {
        switch (easing)
        {
            case null:
                return None;
            case JsonObject spline:
                // A spline with all four numeric control points reads like "Custom (0.25, 0.1,
                // 0.25, 1)", joined with the current culture's list separator. If any point is
                // missing or non-numeric, only the custom label is shown.
                if (GetControlPoints(spline) is { } controlPoints)
                {
                    var separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ";
                    return Text($"{Strings.VersionChange_Custom} ({string.Join(separator, controlPoints)})");
                }

                return new ProjectChangeValue(Strings.VersionChange_Custom);
            // A string node names an easing type. A resolvable type shows its localized name; an
            // unknown one shows the simple name taken from the type string.
            case JsonValue value when value.TryGetValue<string>(out var typeName):
                var type = TypeFormat.ToType(typeName);
                return Text(type is not null ? TypeDisplayHelpers.GetLocalizedName(type) : PersistedType.SimpleName(typeName));
            default:
                return Text(PersistedJson.ToText(easing));
        }
    }

    public static ProjectChangeValue Time(MediaTime time)
    {
        // The invariant "c" format gives a fixed layout, e.g. 90.5 seconds becomes
        // "00:01:30.5000000". The MediaTime is kept alongside the text.
        return new ProjectChangeValue(time.ToTimeSpan().ToString("c", CultureInfo.InvariantCulture), MediaTime: time);
    }

    public static ProjectChangeValue Text(string text)
    {
        return new ProjectChangeValue(Truncate(text));
    }

    /// <summary>
    /// 末尾を振り詰めて、表示用の文字列にする。
    /// </summary>
    public static string Truncate(string text)
    {
        // Example: a 100-character string becomes its first 79 characters followed by "…", 80
        // characters in total.
        return text.Length > MaxTextLength
            ? string.Concat(text.AsSpan(0, MaxTextLength - 1), "…")
            : text;
    }

    /// <summary>
    /// null を返した場合は、JSON から整形する。
    /// </summary>
    private static ProjectChangeValue? TryFormat(object? value)
    {
        try
        {
            // Arm order matters. Color, MediaTime, TimeSpan, Enum, bool and string are matched
            // before IFormattable, so enums and TimeSpan, which are also formattable, get their
            // dedicated display instead of a generic ToString.
            return value switch
            {
                null => None,
                Color color => new ProjectChangeValue(ToHex(color), color),
                MediaTime time => Time(time),
                TimeSpan timeSpan => new ProjectChangeValue(
                    timeSpan.ToString("c", CultureInfo.InvariantCulture),
                    MediaTime: MediaTime.FromTimeSpan(timeSpan)),
                Enum member => new ProjectChangeValue(GetEnumName(member)),
                bool flag => new ProjectChangeValue(flag ? Strings.VersionChange_On : Strings.VersionChange_Off),
                string text => Text(text),
                IFormattable formattable => Text(formattable.ToString(null, CultureInfo.CurrentCulture)),
                _ => null,
            };
        }
        catch (OverflowException)
        {
            // An overflow while converting or formatting is treated as unsupported, so the caller
            // shows the JSON text instead.
            return null;
        }
    }

    private static (ProjectChangeValue Old, ProjectChangeValue New) Distinguish(
        ProjectChangeValue oldValue,
        ProjectChangeValue newValue,
        JsonNode? oldNode,
        JsonNode? newNode)
    {
        // Formatted values are kept when they already differ, or when either node is null, because
        // there is no second raw text to compare against.
        if (oldValue != newValue || oldNode is null || newNode is null)
            return (oldValue, newValue);

        // Scalars are compared by their plain text, objects and arrays by compact JSON, so nested
        // differences surface.
        return TextPair(
            oldNode is JsonValue ? PersistedJson.ToText(oldNode) : PersistedJson.ToCompactJson(oldNode),
            newNode is JsonValue ? PersistedJson.ToText(newNode) : PersistedJson.ToCompactJson(newNode));
    }

    /// <summary>
    /// 2つの文字列を表示用に整形する。差異の位置を確認できる場合は、そこを起点に表示する。
    /// </summary>
    public static (ProjectChangeValue Old, ProjectChangeValue New) TextPair(string oldText, string newText)
    {
        // Starting at the difference only helps when the two truncated displays would look
        // identical. Identical texts, or texts that already differ within their first 80 displayed
        // characters, are shown from the start.
        if (oldText == newText || Truncate(oldText) != Truncate(newText))
            return (Text(oldText), Text(newText));

        // 差異の直前の文脈を残すため、差異の手前20字から表示する。
        var start = Math.Max(0, oldText.AsSpan().CommonPrefixLength(newText) - 20);

        // サロゲートペアの途中から表示しないようにする。
        while (start > 0 && char.IsLowSurrogate(oldText[start]))
            start--;

        // Example: with a 100-character common prefix, start is 80, and each side shows "…" plus
        // the text from index 80, truncated again to 80 characters.
        return (Text(FromIndex(oldText, start)), Text(FromIndex(newText, start)));
    }

    private static string FromIndex(string text, int start)
    {
        // The leading ellipsis marks the omitted head and is added only when something was
        // skipped.
        return start == 0 ? text : string.Concat("…", text.AsSpan(start));
    }

    private static string[]? GetControlPoints(JsonObject spline)
    {
        // The fixed X1, Y1, X2, Y2 order is also the order the points appear in the display.
        var points = new[] { "X1", "Y1", "X2", "Y2" };
        var values = new string[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            if (spline[points[i]] is not JsonValue value
                || !value.TryGetValue<double>(out var number))
            {
                return null;
            }

            // The value is cast to float before formatting, so it is printed at float precision in
            // the current culture.
            values[i] = ((float)number).ToString(CultureInfo.CurrentCulture);
        }

        return values;
    }

    private static string ToHex(Color color)
    {
        // Opaque colours omit the alpha byte: red is "#FF0000", while red with alpha 128 is
        // "#80FF0000".
        return color.A == 255
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    }

    /// <summary>
    /// 列挙値のローカライズされた表示名を取得する。
    /// </summary>
    private static string GetEnumName(Enum member)
    {
        var type = member.GetType();
        // Enum.GetName returns null for values with no single named member, such as combined flags
        // or undefined numbers, and those fall back to ToString. Named values look up the
        // localized name from their field.
        var name = Enum.GetName(type, member);
        return name is not null && type.GetField(name) is { } field
            ? TypeDisplayHelpers.GetLocalizedName(field)
            : member.ToString();
    }
}

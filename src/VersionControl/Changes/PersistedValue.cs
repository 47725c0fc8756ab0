/*
 * Compares persisted JSON values for equality, reading times as durations so that a string form
 * and a number form of the same time match within a tolerance. Match is the general entry point.
 * ReadRange builds a start and end pair from a start and a length, and Compare reports which of
 * start, end and length moved beyond the tolerance that applies to each. Both time paths end in
 * Within, which measures the difference in flicks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beutl.Editor.VersionControl.Changes;

// 永続化済みの生データから取り出した値と、その比較。ランタイムの値型へ変換する場合は
// Match(a, b, type) を使う。
//
// Start・End・Length は一対で読む。String 形式から読んだ時刻には
// 許容誤差を設けて比較する。
internal readonly record struct PersistedRange(
    MediaTime Start,
    MediaTime End,
    bool StartFromString,
    bool EndFromString)
{
    public MediaTime Length => End - Start;
}

// Start・End・Length のうち、許容誤差を超えて違うものだけを表す。
internal readonly record struct RangeChange(bool Start, bool End, bool Length);

internal static class PersistedValues
{
    // String 形式から読んだ時刻を比較するときの誤差の上限。
    public static readonly MediaTime StringTimeTolerance = MediaTime.FromTicks(2, MidpointRounding.ToPositiveInfinity);

    /// <summary>
    /// Returns true at once when the raw JSON is equal. Otherwise the result depends on the
    /// declared type: a nullable type is compared as its underlying type, and a null type yields
    /// false.
    /// </summary>
    public static bool Match(JsonNode? a, JsonNode? b, Type? valueType)
    {
        if (PersistedJson.Equal(a, b, false))
        {
            return true;
        }

        Type? type = valueType is null ? null : Nullable.GetUnderlyingType(valueType) ?? valueType;

        // 時刻は時間として比較し、String・Number の表記の差を出さない。
        if (type == typeof(MediaTime) || type == typeof(TimeSpan))
        {
            // If either side cannot be read as a time, the values count as different.
            if (ReadTime(a, type) is { } left && ReadTime(b, type) is { } right)
            {
                // どちらかが String 形式なら、許容誤差以内を同じ値と扱う。
                return Within(left, right,
                    PersistedJson.IsString(a) || PersistedJson.IsString(b) ? StringTimeTolerance : MediaTime.Zero);
            }

            return false;
        }

        // それ以外の型は、値として読んでから比較する。
        return type is not null
            && PersistedJson.TryReadValue(a, type, out object? x)
            && PersistedJson.TryReadValue(b, type, out object? y)
            && Equals(x, y);
    }

    public static bool TimesMatch(JsonNode? a, JsonNode? b)
    {
        return Match(a, b, typeof(MediaTime));
    }

    // Start・Length と書かれた値を時刻として読み、End は Start＋Length とする。
    public static PersistedRange ReadRange(JsonObject obj, string startKey, string lengthKey)
    {
        JsonNode? startValue = obj[startKey];
        JsonNode? lengthValue = obj[lengthKey];

        MediaTime start = PersistedJson.ReadTime(startValue) ?? MediaTime.Zero;
        bool startFromString = PersistedJson.IsString(startValue);
        bool lengthFromString = PersistedJson.IsString(lengthValue);

        // どちらも String 形式なら、ティック整数のまま足してから時刻にする。
        MediaTime end;
        if (startFromString
            && lengthFromString
            && TryReadTicks(startValue, out long startTicks)
            && TryReadTicks(lengthValue, out long lengthTicks))
        {
            // Adding the raw tick counts and converting once keeps the end from carrying the
            // rounding of two separate conversions.
            end = MediaTime.FromTicks(startTicks + lengthTicks, MidpointRounding.ToPositiveInfinity);
        }
        else
        {
            end = start + (PersistedJson.ReadTime(lengthValue) ?? MediaTime.Zero);
        }

        // End is flagged as string-derived when either input was a string, because it inherits
        // rounding from both; for example, a numeric start plus a string length still widens the
        // end tolerance.
        return new PersistedRange(start, end, startFromString, startFromString || lengthFromString);
    }

    public static RangeChange Compare(PersistedRange oldRange, PersistedRange newRange)
    {
        MediaTime startTolerance = oldRange.StartFromString || newRange.StartFromString
            ? StringTimeTolerance
            : MediaTime.Zero;
        MediaTime endTolerance = oldRange.EndFromString || newRange.EndFromString
            ? StringTimeTolerance
            : MediaTime.Zero;

        // Length gets the sum of both tolerances because it is the difference of two values that
        // may each be off; with both sides string-derived it allows twice StringTimeTolerance.
        return new RangeChange(
            Start: !Within(oldRange.Start, newRange.Start, startTolerance),
            End: !Within(oldRange.End, newRange.End, endTolerance),
            Length: !Within(oldRange.Length, newRange.Length, startTolerance + endTolerance));
    }

    private static bool Within(MediaTime a, MediaTime b, MediaTime tolerance)
    {
        // Widening to Int128 before subtracting keeps the difference exact; for example, 103 and
        // 100 flicks with a tolerance of 5 flicks differ by 3, which is within.
        return Int128.Abs((Int128)a.Flicks - b.Flicks) <= tolerance.Flicks;
    }

    private static MediaTime? ReadTime(JsonNode? node, Type type)
    {
        if (type == typeof(MediaTime))
        {
            return PersistedJson.ReadTime(node);
        }

        // An overflow while reading or converting the TimeSpan becomes null, so Match reports a
        // mismatch instead of throwing.
        try
        {
            return PersistedJson.TryReadValue(node, typeof(TimeSpan), out object? value) && value is TimeSpan timeSpan
                ? MediaTime.FromTimeSpan(timeSpan)
                : null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    // String 形式の値をティック整数として読む。
    private static bool TryReadTicks(JsonNode? node, out long ticks)
    {
        // Ticks stays 0 and false is returned when the node does not read as a TimeSpan.
        ticks = PersistedJson.TryReadValue(node, typeof(TimeSpan), out object? value) && value is TimeSpan timeSpan
            ? timeSpan.Ticks
            : 0;

        return value is TimeSpan;
    }
}

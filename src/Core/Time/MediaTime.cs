using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Beutl.Media;

namespace Beutl;

/// <summary>
/// A time on the timeline, counted in flicks (705,600,000 per second), which divide evenly into
/// the common frame and sample rates. Saved documents hold a time as a number of flicks, or as
/// TimeSpan text ("00:00:01.5000000") in older files.
/// </summary>
[JsonConverter(typeof(MediaTimeJsonConverter))]
public readonly record struct MediaTime(long Flicks) : IComparable<MediaTime>
{
    public const long FlicksPerSecond = 705_600_000;

    // One TimeSpan tick is 100 ns, so 70.56 flicks.
    private const decimal FlicksPerTick = FlicksPerSecond / (decimal)TimeSpan.TicksPerSecond;

    public static MediaTime Zero => default;

    public static MediaTime MinValue => new(long.MinValue);

    public static MediaTime MaxValue => new(long.MaxValue);

    public static MediaTime FromSeconds(double seconds) =>
        new(checked((long)Math.Round(seconds * FlicksPerSecond, MidpointRounding.AwayFromZero)));

    public static MediaTime FromFrames(long frame, Rational rate) =>
        new(checked((long)((decimal)frame * FlicksPerSecond * rate.Denominator / rate.Numerator)));

    public static MediaTime FromSamples(long sample, int sampleRate) =>
        new(checked((long)((decimal)sample * FlicksPerSecond / sampleRate)));

    public static MediaTime FromTicks(long ticks, MidpointRounding rounding) =>
        new(checked((long)Math.Round(ticks * FlicksPerTick, rounding)));

    public static MediaTime FromTimeSpan(TimeSpan timeSpan) =>
        FromTicks(timeSpan.Ticks, MidpointRounding.AwayFromZero);

    /// <summary>The number of sample frames this time spans at <paramref name="sampleRate"/>, rounded as asked.</summary>
    public long ToSamples(int sampleRate, MidpointRounding rounding = MidpointRounding.AwayFromZero) =>
        (long)Math.Round((decimal)Flicks * sampleRate / FlicksPerSecond, rounding);

    public double ToSeconds() => Flicks / (double)FlicksPerSecond;

    public TimeSpan ToTimeSpan() =>
        TimeSpan.FromTicks(checked((long)Math.Round(Flicks / FlicksPerTick, MidpointRounding.AwayFromZero)));

    /// <summary>The frame index at this time, rounded as <paramref name="rounding"/> says.</summary>
    public long ToFrame(Rational rate, MidpointRounding rounding = MidpointRounding.AwayFromZero) =>
        checked((long)Math.Round((decimal)Flicks * rate.Numerator / ((decimal)FlicksPerSecond * rate.Denominator), rounding));

    public MediaTime RoundToFrame(Rational rate, MidpointRounding rounding = MidpointRounding.AwayFromZero) =>
        FromFrames(ToFrame(rate, rounding), rate);

    public int CompareTo(MediaTime other) => Flicks.CompareTo(other.Flicks);

    public override string ToString() => ToTimeSpan().ToString("c", CultureInfo.InvariantCulture);

    public static MediaTime operator +(MediaTime left, MediaTime right) => new(left.Flicks + right.Flicks);

    public static MediaTime operator -(MediaTime left, MediaTime right) => new(left.Flicks - right.Flicks);

    public static MediaTime operator -(MediaTime time) => new(-time.Flicks);

    public static bool operator <(MediaTime left, MediaTime right) => left.Flicks < right.Flicks;

    public static bool operator >(MediaTime left, MediaTime right) => left.Flicks > right.Flicks;

    public static bool operator <=(MediaTime left, MediaTime right) => left.Flicks <= right.Flicks;

    public static bool operator >=(MediaTime left, MediaTime right) => left.Flicks >= right.Flicks;
}

/// <summary>Reads a time from a number of flicks or from TimeSpan text; writes the number.</summary>
internal sealed class MediaTimeJsonConverter : JsonConverter<MediaTime>
{
    public override MediaTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType == JsonTokenType.String
            ? MediaTime.FromTimeSpan(TimeSpan.Parse(reader.GetString()!, CultureInfo.InvariantCulture))
            : new MediaTime(reader.GetInt64());

    public override void Write(Utf8JsonWriter writer, MediaTime value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value.Flicks);
}

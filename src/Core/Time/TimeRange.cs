namespace Beutl.Media;

/// <summary>A span of time from <see cref="Start"/> lasting <see cref="Duration"/>.</summary>
public readonly record struct TimeRange(MediaTime Start, MediaTime Duration)
{
    public MediaTime End => Start + Duration;

    public bool IsEmpty => Duration <= MediaTime.Zero;

    public static TimeRange FromRange(MediaTime start, MediaTime end) => new(start, end - start);

    /// <summary>Whether the two ranges share some time; touching ends do not count.</summary>
    public bool Intersects(TimeRange other) => Start < other.End && other.Start < End;

    /// <summary>Whether <paramref name="time"/> lies in the range; the end is outside.</summary>
    public bool Contains(MediaTime time) => Start <= time && time < End;

    /// <summary>The time both ranges share; empty (at the later start) when they share none.</summary>
    public TimeRange Intersect(TimeRange other)
    {
        MediaTime start = Start > other.Start ? Start : other.Start;
        MediaTime end = End < other.End ? End : other.End;
        return new(start, end > start ? end - start : MediaTime.Zero);
    }

    /// <summary>The range from the earlier start to the later end.</summary>
    public TimeRange Union(TimeRange other)
        => FromRange(Start < other.Start ? Start : other.Start, End > other.End ? End : other.End);

    public TimeRange AddStart(MediaTime offset) => this with { Start = Start + offset };

    public TimeRange SubtractStart(MediaTime offset) => this with { Start = Start - offset };
}

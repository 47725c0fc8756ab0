namespace Beutl;

/// <summary>A span of time from <see cref="Start"/> lasting <see cref="Duration"/>.</summary>
public readonly record struct TimeRange(MediaTime Start, MediaTime Duration)
{
    public MediaTime End => Start + Duration;

    public bool IsEmpty => Duration <= MediaTime.Zero;

    public static TimeRange FromRange(MediaTime start, MediaTime end) => new(start, end - start);

    /// <summary>Whether the two ranges share some time; touching ends do not count.</summary>
    public bool Intersects(TimeRange other) => Start < other.End && other.Start < End;

    public TimeRange AddStart(MediaTime offset) => this with { Start = Start + offset };

    public TimeRange SubtractStart(MediaTime offset) => this with { Start = Start - offset };
}

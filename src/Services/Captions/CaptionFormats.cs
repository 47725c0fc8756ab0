/*
 * Identifies a caption format by a trimmed name that compares without regard to case, so " SRT "
 * equals CaptionFormats.Srt.
 */
namespace Beutl.Editor.Services.Captions;

public readonly struct CaptionFormatId : IEquatable<CaptionFormatId>
{
    private readonly string _value;

    public CaptionFormatId(string value)
    {
        // Rejects null, empty and whitespace-only names before trimming.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        _value = value.Trim();
    }

    /// <summary>
    /// A default instance has a null field, so it reports an empty string.
    /// </summary>
    public string Value => _value ?? string.Empty;

    public bool Equals(CaptionFormatId other)
        => string.Equals(Value, other.Value, StringComparison.OrdinalIgnoreCase);

    public override bool Equals(object? obj)
        => obj is CaptionFormatId other && Equals(other);

    /// <summary>
    /// Uses the same case-insensitive comparer as Equals, so IDs that are equal hash alike.
    /// </summary>
    public override int GetHashCode()
        => StringComparer.OrdinalIgnoreCase.GetHashCode(Value);

    public override string ToString()
        => Value;

    public static bool operator ==(CaptionFormatId left, CaptionFormatId right)
        => left.Equals(right);

    public static bool operator !=(CaptionFormatId left, CaptionFormatId right)
        => !left.Equals(right);
}

public static class CaptionFormats
{
    public static CaptionFormatId Srt { get; } = new("srt");
    public static CaptionFormatId WebVtt { get; } = new("webvtt");
    public static CaptionFormatId Ass { get; } = new("ass");
}

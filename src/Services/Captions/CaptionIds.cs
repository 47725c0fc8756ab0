/*
 * Gives caption templates and template providers identifiers that compare by text, ignoring case.
 * The constructors trim surrounding whitespace and reject null, empty or blank input, so " Beutl "
 * and "beutl" are equal and hash the same. A default-constructed instance skips the constructor
 * and has no stored value; its Value is the empty string. The static classes expose the built-in
 * template and provider identifiers.
 */
namespace Beutl.Editor.Services.Captions;

public readonly struct CaptionTemplateId : IEquatable<CaptionTemplateId>
{
    private readonly string? _value;

    public CaptionTemplateId(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        _value = value.Trim();
    }

    public string Value => _value ?? string.Empty;

    /// <summary>
    /// Equality and the hash code both use OrdinalIgnoreCase, so identifiers that differ only in
    /// case fall into the same dictionary key.
    /// </summary>
    public bool Equals(CaptionTemplateId other)
        => StringComparer.OrdinalIgnoreCase.Equals(Value, other.Value);

    public override bool Equals(object? obj)
        => obj is CaptionTemplateId other && Equals(other);

    public override int GetHashCode()
        => StringComparer.OrdinalIgnoreCase.GetHashCode(Value);

    public override string ToString()
        => Value;

    public static bool operator ==(CaptionTemplateId left, CaptionTemplateId right)
        => left.Equals(right);

    public static bool operator !=(CaptionTemplateId left, CaptionTemplateId right)
        => !left.Equals(right);
}

public readonly struct CaptionTemplateProviderId : IEquatable<CaptionTemplateProviderId>
{
    private readonly string? _value;

    public CaptionTemplateProviderId(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        _value = value.Trim();
    }

    public string Value => _value ?? string.Empty;

    public bool Equals(CaptionTemplateProviderId other)
        => StringComparer.OrdinalIgnoreCase.Equals(Value, other.Value);

    public override bool Equals(object? obj)
        => obj is CaptionTemplateProviderId other && Equals(other);

    public override int GetHashCode()
        => StringComparer.OrdinalIgnoreCase.GetHashCode(Value);

    public override string ToString()
        => Value;

    public static bool operator ==(CaptionTemplateProviderId left, CaptionTemplateProviderId right)
        => left.Equals(right);

    public static bool operator !=(CaptionTemplateProviderId left, CaptionTemplateProviderId right)
        => !left.Equals(right);
}

public static class CaptionTemplateIds
{
    public static CaptionTemplateId DefaultText { get; } = new("beutl.caption.default-text");
}

public static class CaptionTemplateProviders
{
    /// <summary>
    /// BuiltIn and User are separate identifiers because comparison is on the whole string, not on
    /// the shared prefix.
    /// </summary>
    public static CaptionTemplateProviderId BuiltIn { get; } = new("beutl");

    public static CaptionTemplateProviderId User { get; } = new("beutl.user");
}

namespace Beutl.Media;

/// <summary>A font family, by name.</summary>
public sealed record FontFamily(string Name);

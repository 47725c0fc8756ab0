namespace Beutl.Media;

/// <summary>How interlaced video is turned into whole frames.</summary>
public readonly record struct VideoDeinterlaceOptions(bool Enabled);

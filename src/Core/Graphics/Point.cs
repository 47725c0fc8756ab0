namespace Beutl.Graphics;

/// <summary>A position in a frame, in pixels.</summary>
public readonly record struct Point(float X, float Y);

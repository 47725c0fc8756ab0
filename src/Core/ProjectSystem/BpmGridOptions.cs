namespace Beutl.ProjectSystem;

/// <summary>The timeline's beat grid: tempo, lines per beat, the time of the first beat, and whether it shows.</summary>
public sealed record BpmGridOptions(double Bpm, int Subdivisions, MediaTime Offset, bool IsEnabled);

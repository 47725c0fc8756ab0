namespace Beutl.Configuration;

/// <summary>The version-control settings.</summary>
public sealed class VersionControlConfig
{
    /// <summary>The git program to run; empty runs "git" from the PATH.</summary>
    public string? GitExecutablePath { get; set; }
}

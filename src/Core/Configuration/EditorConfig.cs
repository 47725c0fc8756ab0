namespace Beutl.Configuration;

/// <summary>The editing settings.</summary>
public sealed class EditorConfig
{
    /// <summary>Whether edits that reach past the scene's end lengthen the scene.</summary>
    public IProperty<bool> AutoAdjustSceneDuration { get; } = new Property<bool>(nameof(AutoAdjustSceneDuration), true);
}

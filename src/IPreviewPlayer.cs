namespace Beutl.Editor;

/// <summary>The editor's preview playback, which services that change the timeline are handed.</summary>
public interface IPreviewPlayer;

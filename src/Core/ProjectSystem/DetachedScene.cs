using Beutl.Media;

namespace Beutl.ProjectSystem;

/// <summary>Scenes made for a service's own rendering, in no project and never saved.</summary>
public static class DetachedScene
{
    /// <summary>A scene of <paramref name="elements"/> whose Uri names <paramref name="fileName"/> in a temporary folder for <paramref name="purpose"/>.</summary>
    public static Scene Create(string purpose, string fileName, PixelSize frameSize, MediaTime duration, ReadOnlySpan<Element> elements)
    {
        var scene = new Scene
        {
            Uri = new Uri(Path.Combine(Path.GetTempPath(), purpose, fileName)),
            FrameSize = { Value = frameSize },
            Duration = { Value = duration }
        };
        foreach (Element element in elements) scene.Children.Add(element);
        return scene;
    }
}

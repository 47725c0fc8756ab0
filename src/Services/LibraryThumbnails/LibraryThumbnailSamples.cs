/*
 * Supplies the built-in pictures and backdrop of the thumbnail scenes. Sample pictures and the two
 * transition clips are loaded from embedded WebP resources and drawn at a fixed scale of 150 on
 * both axes. The backdrop is a frame-sized rectangle with a dark vertical gradient. Loaded image
 * sources are cached by file name behind a lock, so each resource is read once and the same source
 * is returned to every later caller.
 */
using Beutl.Graphics;
using Beutl.Graphics.Shapes;
using Beutl.Media;
using Beutl.Media.Source;
using Beutl.Serialization;

namespace Beutl.Editor.Services.LibraryThumbnails;

/// <summary>The sample picture a recipe's effect is shown on.</summary>
public enum LibraryThumbnailSample
{
    Landscape,
    NightLights,
    GreenScreen,
    Object,
    Text,
    Shapes
}

/// <summary>
/// The sample pictures the thumbnail sequences apply their effects and transitions to.
/// </summary>
internal static class LibraryThumbnailSamples
{
    public static readonly PixelSize FrameSize = new(1920, 1080);

    private const float PixelsPerUnit = 0.6666667f;

    public static Drawable CreateBackdrop(PixelSize frameSize)
    {
        // Covers the frame from its origin with a gradient from a dark grey-blue at the top to
        // near black at the bottom.
        return new RectShape { Width = { Value = frameSize.Width }, Height = { Value = frameSize.Height },
            Fill = { Value = CreateVerticalGradient(Color.FromRgb(46, 49, 58), Color.FromRgb(21, 22, 26)) } };
    }

    public static DrawableGroup CreateEffectSubject(LibraryThumbnailSample sample)
    {
        return new DrawableGroup { Children = { CreateImage(GetFileName(sample)) } };
    }

    public static Drawable CreateClip(bool incoming)
    {
        return CreateImage(GetClipFileName(incoming));
    }

    private static string GetClipFileName(bool incoming) => incoming ? "transition-b.webp" : "transition-a.webp";

    internal static ImageSource GetSource(LibraryThumbnailSample sample) => GetSource(GetFileName(sample));

    internal static ImageSource GetClipSource(bool incoming) => GetSource(GetClipFileName(incoming));

    /// <summary>
    /// Any sample value without its own case, Landscape included, falls back to the landscape
    /// picture.
    /// </summary>
    private static string GetFileName(LibraryThumbnailSample sample) => sample switch
    {
        LibraryThumbnailSample.NightLights => "night.webp",
        LibraryThumbnailSample.GreenScreen => "greenscreen.webp",
        LibraryThumbnailSample.Object => "object.webp",
        LibraryThumbnailSample.Text => "text.webp",
        LibraryThumbnailSample.Shapes => "shapes.webp",
        _ => "landscape.webp",
    };

    private static SourceImage CreateImage(string fileName)
    {
        return LibraryThumbnailRenderer.CreateImage(GetSource(fileName), 150, 150);
    }

    private static readonly Lock s_lock = new();
    private static readonly Dictionary<string, ImageSource> s_sources = [];

    /// <summary>
    /// The lock covers lookup, load and insert, so two threads asking for the same file at once
    /// load it only once; entries are never removed.
    /// </summary>
    private static ImageSource GetSource(string fileName)
    {
        using var scope = s_lock.EnterScope();
        if (!s_sources.TryGetValue(fileName, out ImageSource? source))
        {
            // A missing resource throws InvalidOperationException to the caller; during thumbnail
            // setup, TryCreate logs it and returns null.
            string resource = "LibraryThumbnailSamples/" + fileName;
            using Stream stream = typeof(LibraryThumbnailSamples).Assembly.GetManifestResourceStream(resource)
                                  ?? throw new InvalidOperationException("The sample picture " + fileName + " is not in the assembly.");
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            // The resource bytes are copied into memory and opened through a base64 data URI with
            // the WebP media type.
            source = MediaSourceExtensions.Open<ImageSource>(UriHelper.CreateBase64DataUri("image/webp", memory.ToArray()));
            s_sources.Add(fileName, source);
        }

        return source;
    }

    /// <summary>
    /// Runs from the middle of the top edge to the middle of the bottom edge, so the colour changes
    /// only vertically.
    /// </summary>
    private static LinearGradientBrush CreateVerticalGradient(Color top, Color bottom)
    {
        return new LinearGradientBrush
        {
            StartPoint = { Value = new RelativePoint(0.5f, 0, RelativeUnit.Relative) },
            EndPoint = { Value = new RelativePoint(0.5f, 1, RelativeUnit.Relative) },
            GradientStops = { new GradientStop(top, 0), new GradientStop(bottom, 1) }
        };
    }
}

/*
 * Turns one library entry into still pictures. A preview frame is scaled and re-encoded on a pool
 * thread. An element is first serialized into a standalone scene on the calling thread, then
 * rendered on the render thread. For an object, CaptureObject renders that scene at a small probe
 * scale, finds the non-transparent pixels, and may rasterize the drawables alone at a larger scale
 * before cropping. For a cut, CaptureEdgeAsync copies the element on each side and renders one
 * full frame of each. Bitmaps that reach a result pass through TryKeep, which owns and disposes
 * them and returns a PNG-backed Picture that the subject later disposes.
 */
using Beutl.Composition;
using Beutl.Engine;
using Beutl.Graphics;
using Beutl.Graphics.Rendering;
using Beutl.Graphics.Rendering.Cache;
using Beutl.Logging;
using Beutl.Media;
using Beutl.Media.Source;
using Beutl.Models;
using Beutl.ProjectSystem;
using Beutl.Serialization;
using Beutl.Threading;

using Microsoft.Extensions.Logging;

using SkiaSharp;

namespace Beutl.Editor.Services.LibraryThumbnails;

/// <summary>
/// The media an entry thumbnail shows: what the content renders (<see cref="EffectPicture"/>, whose footprint
/// lives in <see cref="EffectArea"/>) and what each side of a cut shows (<see cref="TransitionFrom"/> / <see cref="TransitionTo"/>).
/// </summary>
internal sealed class LibraryThumbnailSubject : IDisposable
{
    // Longest edge of a kept still.
    private const int MaxPictureSize = 1280;

    // Longest edge of the first render that finds where the object's drawing lies.
    private const int ProbeSize = 640;

    // Space left around an object's bounds, as a share of their longest edge.
    private const float ObjectMargin = 0.12f;

    // Pixels at or below this alpha count as empty.
    private const byte EmptyAlpha = 8;

    /// <summary>
    /// Budget handed to the rasterizer when RasterizeObject draws the drawables alone.
    /// </summary>
    private static readonly BufferDimensionBudget s_objectRasterBudget = BufferDimensionBudget.Named(2560);
    private static readonly ILogger s_logger = Log.CreateLogger<LibraryThumbnailSubject>();

    private LibraryThumbnailSubject(Picture? effectPicture, Size effectArea, Picture? from, Picture? to)
    {
        EffectPicture = effectPicture;
        EffectArea = effectArea;
        TransitionFrom = from;
        TransitionTo = to;
    }

    /// <summary>
    /// The content: the object pictured alone, cropped to the area its drawing covers, or a frame taken from a preview.
    /// <see langword="null"/> when there is nothing to draw.
    /// </summary>
    public Picture? EffectPicture { get; }

    /// <summary>
    /// The size, in scene units, the content takes up: the object's measured bounds plus a margin, or the frame's size for a
    /// preview frame. Empty when nothing could be read.
    /// </summary>
    public Size EffectArea { get; }

    /// <summary>The result at the final frame before a cut — the outgoing side of a transition. <see langword="null"/> when not wanted.</summary>
    public Picture? TransitionFrom { get; }

    /// <summary>
    /// The result at the first frame after a cut — the incoming side of a transition. Equal to
    /// <see cref="EffectPicture"/> for a frame taken from a preview. <see langword="null"/> when not wanted.
    /// </summary>
    public Picture? TransitionTo { get; }

    /// <summary>
    /// True when anything will be drawn into a transition motif.
    /// </summary>
    public bool HasTransitionSides => TransitionFrom is not null || TransitionTo is not null;

    /// <summary>
    /// Steps back from an element's end so the time falls inside it. CopyAlone treats any time at
    /// or past the end as outside and pulls it back by this amount.
    /// </summary>
    private static MediaTime EdgeInset => MediaTime.FromSeconds(1.0 / 120);

    /// <summary>
    /// Packages a frame an effect preview already rendered: scaled down to a bounded still and re-encoded off the calling thread.
    /// </summary>
    /// <param name="frame">
    /// Taking ownership; disposed here. Null for a preview that could not copy its frame, in which case the result is null.
    /// </param>
    public static Task<LibraryThumbnailSubject> FromFrameAsync(
        Ref<Bitmap>? frame, Media.PixelSize frameSize, CancellationToken cancellationToken = default)
    {
        // A null frame yields a null subject despite the non-nullable return type, so callers must
        // check the result.
        if (frame is null)
            return Task.FromResult<LibraryThumbnailSubject>(null!);

        return Task.Run(
            () =>
            {
                // The token is checked inside the using block, so the frame is still disposed when
                // the work is cancelled or throws.
                using (frame)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // TryCopy shrinks the frame to at most 1280 pixels on its longest edge, but
                    // the scene size stays the frame's own. A 3840×2160 frame becomes a 1280×720
                    // still that still stands for 3840×2160.
                    Picture? picture = TryKeep(TryCopy(frame.Value), frameSize.ToSize(1), null);
                    // One Picture fills both the content and the incoming side, which is why
                    // Dispose skips TransitionTo when it is the same object.
                    return new LibraryThumbnailSubject(picture, frameSize.ToSize(1), null, picture);
                }
            });
    }

    /// <summary>
    /// Copies the element alone into a scene of its own and pictures its drawing at <paramref name="time"/>, cropped to the
    /// area it covers. The object with <paramref name="hiddenObjectId"/>, if any, is switched off in the copy.
    /// </summary>
    public static async Task<LibraryThumbnailSubject> CaptureElementAsync(
        SceneRenderServices services, Element element, MediaTime time, Guid? hiddenObjectId = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Copying runs on the calling thread before the hop to the render thread. A failed copy
        // gives a null subject.
        Copy? copy = CopyAlone(services, element, time, hiddenObjectId);
        if (copy is null)
            return null!;

        // Rendering runs on the render thread at high priority. The token is passed only to the
        // dispatch.
        return await RenderThread.Dispatcher.InvokeAsync(
            () =>
            {
                (Picture? picture, Size area) = CaptureObject(copy);
                return new LibraryThumbnailSubject(picture, area, null, null);
            },
            DispatchPriority.High,
            cancellationToken);
    }

    /// <summary>
    /// Pictures both sides of the cut at one edge of the element: the last frame of the element before it and the first frame
    /// of the element after it.
    /// </summary>
    public static async Task<LibraryThumbnailSubject> CaptureEdgeAsync(
        SceneRenderServices services, Element element, ElementEdge edge, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);
        // At the start edge the cut lies between the preceding element and this one; at the end
        // edge it lies between this one and the following element. A missing neighbour leaves that
        // side's picture null.
        Element? previous = edge == ElementEdge.Start ? ElementTransitions.FindPrevious(element) : element;
        Element? next = edge == ElementEdge.Start ? element : ElementTransitions.FindNext(element);
        // The outgoing side is read EdgeInset before its end and the incoming side at its start.
        // Neither copy hides any object.
        Copy? from = previous is null ? null : CopyAlone(services, previous, previous.Range.End - EdgeInset);
        Copy? to = next is null ? null : CopyAlone(services, next, next.Start.Value);

        (Picture? fromPicture, Picture? toPicture) = await RenderThread.Dispatcher.InvokeAsync(
            () => (CaptureFrame(from), CaptureFrame(to)),
            DispatchPriority.High,
            cancellationToken);

        // An edge subject carries only the two sides: no content picture and an empty area.
        return new LibraryThumbnailSubject(null, default, fromPicture, toPicture);
    }

    public void Dispose()
    {
        EffectPicture?.Dispose();
        TransitionFrom?.Dispose();

        // A preview-frame subject shares one Picture between EffectPicture and TransitionTo, so it
        // must be disposed only once.
        if (!ReferenceEquals(TransitionTo, EffectPicture))
            TransitionTo?.Dispose();
    }

    private static Picture? CaptureFrame(Copy? copy)
    {
        if (copy is null)
            return null;

        PixelSize frameSize = copy.Scene.FrameSize.Value;
        // The scale never exceeds 1. A 1920×1080 scene renders at 1280/1920 ≈ 0.667, while a scene
        // 1000 pixels wide renders at full size.
        float scale = Math.Min(1f, MaxPictureSize / (float)Math.Max(frameSize.Width, frameSize.Height));

        // With no crop, TryKeep drops a blank frame, and the still stands for the whole frame
        // size.
        return TryKeep(TryRenderScene(copy, scale), frameSize.ToSize(1), null);
    }

    // Renders the scene small to find where the object's drawing lies, then, when the object is small enough in the frame to
    // lose detail, renders its drawables once more at a larger scale and crops to what they cover there.
    private static (Picture?, Size) CaptureObject(Copy copy)
    {
        PixelSize frameSize = copy.Scene.FrameSize.Value;
        float longest = Math.Max(frameSize.Width, frameSize.Height);
        // A 1920×1080 scene probes at 640/1920 ≈ 0.333, about 640×360 pixels.
        float probeScale = Math.Min(1f, ProbeSize / longest);
        Bitmap? probe = TryRenderScene(copy, probeScale);

        // A failed render, or a probe with no pixel above EmptyAlpha, gives no picture and an
        // empty area.
        if (probe is null || FindCovered(probe) is not { } covered)
        {
            probe?.Dispose();
            return (null, default);
        }

        // Dividing by the probe scale turns probe pixels back into scene units. A 100×50 covered
        // rect at 0.333 stands for about 300×150.
        var bounds = new Rect(covered.X / probeScale, covered.Y / probeScale, covered.Width / probeScale, covered.Height / probeScale);
        // The longest edge of the bounds is aimed at 1280 pixels, clamped between the probe scale
        // and 1. Bounds of 300 units give 1280/300 ≈ 4.27, which clamps to 1.
        float scale = Math.Clamp(MaxPictureSize / Math.Max(bounds.Width, bounds.Height), probeScale, 1f);
        Bitmap? bitmap = probe;
        PixelRect? region = covered;

        // The second pass runs only when it raises the scale by more than a quarter; a probe at
        // 0.333 against a scale of 1 qualifies. If it is skipped or throws, the probe is kept and
        // the scale falls back to the probe's.
        if (scale > probeScale * 1.25f && TryRenderObjectRegion(copy, scale, out Bitmap? detail))
        {
            probe.Dispose();
            bitmap = detail;
            // The detail raster holds the drawables alone at the new scale, so the covered rect is
            // searched again rather than scaled up from the probe.
            region = bitmap is not null ? FindCovered(bitmap) : null;
        }
        else
        {
            scale = probeScale;
        }

        if (bitmap is null || region is not { } rect)
        {
            bitmap?.Dispose();
            return (null, default);
        }

        // The crop is converted back to scene units. The margin grows the reported area but not
        // the picture: a 300×150 object gets 36 on each side, giving 372×222.
        var size = new Size(rect.Width / scale, rect.Height / scale);
        float margin = Math.Max(size.Width, size.Height) * ObjectMargin;
        return (TryKeep(bitmap, size, rect), new Size(size.Width + 2 * margin, size.Height + 2 * margin));
    }

    // A detached copy of the element, without its transitions, in a scene of its own at the frame size of the scene it lives in.
    private static Copy? CopyAlone(SceneRenderServices services, Element element, MediaTime time, Guid? hiddenObjectId = null)
    {
        try
        {
            // The frame size comes from the enclosing scene. The samples' default is used when
            // there is no scene or when either side is not positive.
            PixelSize frameSize = element.FindHierarchicalParent<Scene>(false)?.FrameSize.Value ?? LibraryThumbnailSamples.FrameSize;
            if (frameSize.Width <= 0 || frameSize.Height <= 0)
                frameSize = LibraryThumbnailSamples.FrameSize;

            // A JSON serialization round trip yields a separate object. Switching an object off or
            // clearing transitions therefore changes the copy, not the source element.
            if (CoreSerializer.DeserializeFromJsonObject(CoreSerializer.SerializeToJsonObject(element), typeof(Element)) is not Element copied)
                return null;

            // The hidden object is switched off in the copy only.
            if (hiddenObjectId is { } id && copied.FindById(id, true) is EngineObject hidden)
                hidden.IsEnabled.Value = false;

            // Both transitions are cleared so that none is applied to the captured frame.
            copied.EnterTransition.Value = null;
            copied.ExitTransition.Value = null;

            MediaTime start = element.Start.Value;
            MediaTime end = element.Range.End;
            // The time is clamped into the element's range. Before Start it moves to Start. At or
            // past the end it moves EdgeInset back, or to Start when the element is no longer than
            // EdgeInset. With Start 2 s and end 5 s, a time of 7 s becomes 5 s − 1/120 s.
            MediaTime at = time < start ? start : time;
            if (at >= end)
                at = end - start > EdgeInset ? end - EdgeInset : start;

            // The scene runs from zero to the element's end, so the copy's times need no shifting.
            // A zero end gets a one-second scene.
            Scene scene = LibraryThumbnailRenderer.CreateScene(
                frameSize, end > MediaTime.Zero ? end : MediaTime.FromSeconds(1), [copied]);
            return new Copy(services, scene, at);
        }
        catch (Exception ex)
        {
            // Any failure is logged at debug level and becomes a null copy rather than an
            // exception.
            s_logger.LogDebug(ex, "Could not copy an element for the library thumbnails.");
            return null;
        }
    }

    private static Bitmap? TryRenderScene(Copy copy, float scale)
    {
        try
        {
            using SceneRenderer renderer = LibraryThumbnailRenderer.CreateRenderer(copy.Scene, copy.Services, scale);
            // One frame is evaluated at the copy's time. The snapshot is converted to
            // premultiplied BGRA in sRGB, the layout that FindCovered and TryKeep read, and the
            // unconverted snapshot is disposed.
            renderer.Render(renderer.Compositor.EvaluateGraphics(copy.Time));
            using Bitmap snapshot = renderer.Snapshot();
            return snapshot.Convert(BitmapColorType.Bgra8888, BitmapAlphaType.Premul, BitmapColorSpace.Srgb);
        }
        catch (Exception ex)
        {
            s_logger.LogDebug(ex, "Could not draw the content for the library thumbnails.");
            return null;
        }
    }

    private static bool TryRenderObjectRegion(Copy copy, float scale, out Bitmap? bitmap)
    {
        bitmap = null;
        try
        {
            // A bare compositor without a scene renderer is used, so only the drawables are
            // rasterized, by RasterizeObject, at the detail scale.
            using var compositor = new SceneCompositor(copy.Scene, copy.Services);
            using RenderNodeRasterization rasterization = RasterizeObject(compositor.EvaluateGraphics(copy.Time), scale);
            // Success is reported even when the rasterization holds no bitmap; CaptureObject then
            // gives no picture.
            bitmap = rasterization.Bitmap?.Convert(BitmapColorType.Bgra8888, BitmapAlphaType.Premul, BitmapColorSpace.Srgb);
            return true;
        }
        catch (Exception ex)
        {
            bitmap?.Dispose();
            bitmap = null;
            s_logger.LogDebug(ex, "Could not draw the detail for the object thumbnail.");
            return false;
        }
    }

    /// <summary>
    /// Draws the frame's drawables, without the scene's own pass, and rasterizes them at <paramref name="scale"/>.
    /// </summary>
    internal static RenderNodeRasterization RasterizeObject(CompositionFrame frame, float scale, IRenderTargetFactory? targetFactory = null)
    {
        Size size = frame.Size.ToSize(1);
        using var root = new ContainerRenderNode();

        // Each drawable is recorded into its own node under one container, at the frame's size and
        // the given scale. Other resources in the frame are skipped.
        foreach (EngineObject.Resource resource in frame.Objects)
        {
            if (resource is Drawable.Resource drawable)
            {
                var node = new DrawableRenderNode(drawable);
                root.AddChild(node);
                using (var context = new GraphicsContext2D(node, size, scale))
                {
                    drawable.Render(context);
                }
            }
        }

        // A one-off preview render with caching off, targeting the whole frame in scene units.
        using var renderer = new RenderNodeRenderer(
            root,
            new RenderNodeRenderRequest
            {
                Intent = RenderIntent.Preview,
                TargetDomain = new Rect(new Point(), size),
                OutputScale = scale,
                MaxWorkingScale = WorkingScaleCeiling.Preview(scale),
                CacheOptions = RenderCacheOptions.Disabled,
                Purpose = RenderRequestPurpose.Preview,
            },
            targetFactory);
        // The caller owns the returned rasterization and disposes it.
        return renderer.Rasterize(null, s_objectRasterBudget);
    }

    private static Bitmap? TryCopy(Bitmap frame)
    {
        try
        {
            Bitmap converted = frame.Convert(BitmapColorType.Bgra8888, BitmapAlphaType.Premul, BitmapColorSpace.Srgb);
            bool keep = false;
            try
            {
                float scale = Math.Min(1f, MaxPictureSize / (float)Math.Max(converted.Width, converted.Height));
                // A frame already within 1280 pixels is returned as converted. Keep stops the
                // finally block from disposing it.
                if (scale >= 1f)
                {
                    keep = true;
                    return converted;
                }

                // Sides are rounded and held at 1 or more, so a 4000×1 frame becomes 1280×1
                // instead of zero pixels high.
                var info = new SKImageInfo(
                    Math.Max(1, (int)MathF.Round(converted.Width * scale)),
                    Math.Max(1, (int)MathF.Round(converted.Height * scale)),
                    SKColorType.Bgra8888,
                    SKAlphaType.Premul,
                    converted.SKBitmap.ColorSpace);
                SKBitmap? resized = converted.SKBitmap.Resize(info, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                // A failed resize gives null. The converted bitmap is disposed on this path
                // whether or not the resize succeeds.
                return resized is null ? null : Bitmap.FromFixedLayout(resized, true);
            }
            finally
            {
                if (!keep)
                    converted.Dispose();
            }
        }
        catch (Exception ex)
        {
            s_logger.LogDebug(ex, "Could not copy the preview's frame for the library thumbnails.");
            return null;
        }
    }

    // Takes ownership of the bitmap: crops it when asked, encodes it as PNG and opens that as a picture.
    private static Picture? TryKeep(Bitmap? bitmap, Size size, PixelRect? crop)
    {
        if (bitmap is null)
            return null;

        try
        {
            // Only uncropped stills are checked for blankness. A crop is asked for only on a
            // region FindCovered found drawn.
            if (!crop.HasValue && ObjectTemplatePreviewRenderer.IsBlank(bitmap))
                return null;

            using Bitmap? cropped = crop is { } rect ? bitmap.ExtractSubset(rect) : null;
            // When a crop is made, it is encoded in place of the full bitmap.
            Bitmap source = cropped ?? bitmap;
            using SKPixmap pixels = source.SKBitmap.PeekPixels();
            using SKData? data = pixels.Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.AllFilters, 1));
            // The PNG bytes are opened through a base64 data URI. The pixel size is the encoded
            // size, and size is the scene size it stands for.
            return data is null
                ? null
                : Picture.TryOpen(
                    UriHelper.CreateBase64DataUri("image/png", data.ToArray()),
                    new PixelSize(source.Width, source.Height),
                    size);
        }
        catch (Exception ex)
        {
            s_logger.LogDebug(ex, "Could not keep the content for the library thumbnails.");
            return null;
        }
        finally
        {
            // The bitmap is disposed however this ends, so callers must not use it after passing
            // it in.
            bitmap.Dispose();
        }
    }

    // The smallest rectangle holding every pixel that isn't empty; null when there is none.
    private static PixelRect? FindCovered(Bitmap bitmap)
    {
        // The box starts inverted so that the first covered pixel sets all four edges. If right is
        // still -1 at the end, nothing was found.
        int left = bitmap.Width;
        int top = bitmap.Height;
        int right = -1;
        int bottom = -1;
        int bytesPerPixel = bitmap.BytesPerPixel;

        for (int y = 0; y < bitmap.Height; y++)
        {
            ReadOnlySpan<byte> row = bitmap.GetRow(y);
            for (int x = 0; x < bitmap.Width; x++)
            {
                // Byte 3 of each pixel is read as alpha, which holds for the premultiplied BGRA
                // layout every caller converts to.
                if (row[x * bytesPerPixel + 3] > EmptyAlpha)
                {
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
            }
        }

        // Edges are inclusive, hence the +1: pixels 10 through 19 give a width of 10.
        if (right >= 0)
            return new PixelRect(left, top, right - left + 1, bottom - top + 1);

        return null;
    }

    /// <summary>
    /// A kept still: the image source it was opened from, decoded once, with its pixel size and the size it stands for in scene units.
    /// </summary>
    internal sealed class Picture : IDisposable
    {
        private readonly ImageSource.Resource _decoded;

        private Picture(PixelSize pixels, Size size, ImageSource source, ImageSource.Resource decoded)
        {
            Pixels = pixels;
            Size = size;
            Source = source;
            _decoded = decoded;
        }

        public PixelSize Pixels { get; }

        public Size Size { get; }

        public ImageSource Source { get; }

        internal Bitmap? Image => _decoded.Bitmap;

        public static Picture? TryOpen(Uri uri, PixelSize pixels, Size size)
        {
            ImageSource source = MediaSourceExtensions.Open<ImageSource>(uri);
            // The URI is decoded once at time zero. An offline or empty decode is disposed and
            // yields no picture.
            ImageSource.Resource decoded = source.ToResource(new CompositionContext(MediaTime.Zero));
            if (!decoded.IsOffline && decoded.Bitmap is not null)
                return new Picture(pixels, size, source, decoded);

            decoded.Dispose();
            return null;
        }

        public void Dispose()
        {
            _decoded.Dispose();
        }
    }

    /// <summary>
    /// Holds what a render needs: the services, the standalone scene and the already clamped time.
    /// </summary>
    private sealed record Copy(SceneRenderServices Services, Scene Scene, MediaTime Time);
}

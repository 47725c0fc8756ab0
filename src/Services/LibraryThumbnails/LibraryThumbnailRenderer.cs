/*
 * Builds a small detached scene for one effect or transition type, renders it frame by frame on
 * the render thread and copies each frame into a cell of one sheet bitmap. RenderAsync asks
 * GetLayout for the frame count and cells. It then has Session.TryCreate build the scene and
 * renderer on the render thread, and dispatches one TryRenderFrame call per frame, or a single
 * call for a still. An effect gets a two-second scene of a picture carrying the filter over a
 * backdrop. A transition gets a loop of two clips, or a remapped single clip when only one side is
 * given. The session owns the renderer, a reused snapshot bitmap and the sheet until TakeSheet
 * hands the sheet out, and its Dispose is dispatched from a finally block.
 */
using Beutl.Composition;
using Beutl.Graphics;
using Beutl.Graphics.Effects;
using Beutl.Graphics.Rendering;
using Beutl.Graphics.Transformation;
using Beutl.Graphics.Transitions;
using Beutl.Logging;
using Beutl.Media;
using Beutl.Media.Source;
using Beutl.Models;
using Beutl.ProjectSystem;
using Beutl.Threading;
using Microsoft.Extensions.Logging;

namespace Beutl.Editor.Services.LibraryThumbnails;

// # Composition of a thumbnail
//
// The whole sequence of a thumbnail is rendered frame by frame on the render thread, and the
// frames are packed into one image - a sprite sheet.

/// <summary>
/// Renders the thumbnails of the effects and the transitions that are listed in the library.
/// </summary>
/// <remarks>
/// An effect is shown through a small scene of its own, applied to a picture. A transition is
/// shown between two clips, going from the first to the second and back.
/// </remarks>
internal static partial class LibraryThumbnailRenderer
{
    internal static readonly MediaTime EffectLength = MediaTime.FromSeconds(2);
    internal static readonly MediaTime TransitionHold = MediaTime.FromSeconds(0.25);
    internal static readonly MediaTime TransitionLength = MediaTime.FromSeconds(1);

    /// <summary>
    /// Frame counts of the lengths above at the thumbnail frame rate, truncated to whole frames.
    /// </summary>
    private static readonly int s_effectLengthFrames = (int)EffectLength.ToFrame(LibraryThumbnailLayout.FrameRate);
    private static readonly int s_transitionHoldFrames = (int)TransitionHold.ToFrame(LibraryThumbnailLayout.FrameRate);
    private static readonly int s_transitionLengthFrames = (int)TransitionLength.ToFrame(LibraryThumbnailLayout.FrameRate);
    private static readonly ILogger s_logger = Log.CreateLogger(typeof(LibraryThumbnailRenderer));

    /// <summary>
    /// True only for concrete, non-generic filter effects or clip transitions with a public
    /// parameterless constructor, because both scene builders create the instance through
    /// Activator.
    /// </summary>
    public static bool CanRender(Type type)
    {
        return type is { IsAbstract: false, ContainsGenericParameters: false }
               && (type.IsAssignableTo(typeof(FilterEffect)) || type.IsAssignableTo(typeof(ClipTransition)))
               && type.GetConstructor(Type.EmptyTypes) is not null;
    }

    /// <summary>
    /// Unlike CanRender, this looks only at the base type, so abstract and generic types are
    /// accepted too.
    /// </summary>
    public static bool HasThumbnails(Type baseType)
    {
        return baseType.IsAssignableTo(typeof(FilterEffect)) || baseType.IsAssignableTo(typeof(ClipTransition));
    }

    public static LibraryThumbnailLayout? GetLayout(Type type)
    {
        if (!CanRender(type))
        {
            return null;
        }

        // A transition plays hold, transition, hold, transition, so its sequence is 2*(h+l)
        // frames, and the second value sits about 35% into the first transition: h = 6 and l = 24
        // give 60 frames and 6 + round(8.4) = 14. An effect uses every frame of its length, with
        // the middle one as the second value.
        return type.IsAssignableTo(typeof(ClipTransition))
            ? new(2 * (s_transitionHoldFrames + s_transitionLengthFrames),
                s_transitionHoldFrames + (int)Math.Round(s_transitionLengthFrames * 0.35))
            : new(s_effectLengthFrames, s_effectLengthFrames / 2);
    }

    internal static PixelSize FrameAround(Graphics.Size area)
    {
        // The smallest 16:9 frame that covers the area.
        double scale = Math.Max(area.Width / 16f, area.Height / 9f);
        // The 1e-4 slack keeps an exact fit such as 1920x1080 (scale 120) from rounding up to 121
        // through float error, and Math.Max turns an empty area into 16x9. For example, 1000x500
        // gives max(62.5, 55.6) = 62.5, so step 63 and a 1008x567 frame.
        int step = Math.Max(1, (int)Math.Ceiling(scale - 1e-4));
        return new(16 * step, 9 * step);
    }

    /// <summary>
    /// Returns null for types GetLayout rejects, when setup fails, or when any frame fails;
    /// cancellation is checked at each dispatcher call, so it can stop between frames.
    /// </summary>
    public static async Task<LibraryThumbnailSheet?> RenderAsync(SceneRenderServices services,
        Type type, LibraryThumbnailSubject? subject = null, bool stillOnly = false,
        Action<FilterEffect>? configureEffect = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);

        LibraryThumbnailLayout? layout = GetLayout(type);
        if (layout is null)
        {
            return null;
        }

        // The scene is built on the render thread because the session's renderer and bitmaps have
        // to live there.
        Session? session = await RenderThread.Dispatcher.InvokeAsync(
            () => Session.TryCreate(services, type, layout, subject, stillOnly, configureEffect),
            cancellationToken: cancellationToken);
        if (session is null)
        {
            return null;
        }

        try
        {
            // A still renders only the layout's still frame, into a sheet that TryCreate sized to
            // exactly one frame.
            if (stillOnly)
            {
                if (await RenderThread.Dispatcher.InvokeAsync(
                        () => session.TryRenderFrame(layout.StillIndex, new(LibraryThumbnailLayout.FrameSize)),
                        cancellationToken: cancellationToken)
                    && session.TakeSheet() is { } stillSheet)
                {
                    return new(stillSheet, layout);
                }

                return null;
            }

            for (int i = 0; i < layout.FrameCount; i++)
            {
                // A per-iteration copy for the lambda that runs on the render thread.
                int index = i;
                // Frames are dispatched one at a time, so the first failed frame ends the loop,
                // and the partial sheet is freed by Dispose.
                if (!await RenderThread.Dispatcher.InvokeAsync(
                        () => session.TryRenderFrame(index, layout.GetFrameRect(index)),
                        cancellationToken: cancellationToken))
                {
                    return null;
                }
            }

            // TakeSheet moves ownership out of the session, so the Dispose queued below does not
            // free the returned bitmap.
            return session.TakeSheet() is { } sheet ? new(sheet, layout) : null;
        }
        finally
        {
            // Queued rather than awaited, so the result returns without waiting on the render
            // thread; this also runs on failure and cancellation.
            RenderThread.Dispatcher.Dispatch(session.Dispose);
        }
    }

    /// <summary>
    /// Builds a backdrop at z-index 0 under a group at z-index 1 that carries the effect, both
    /// lasting EffectLength.
    /// </summary>
    private static Scene CreateEffectScene(Type type, LibraryThumbnailSubject? subject, Action<FilterEffect>? configure)
    {
        var effect = (FilterEffect)Activator.CreateInstance(type)!;
        LibraryThumbnailRecipes.Recipe? recipe = LibraryThumbnailRecipes.Find(type);

        DrawableGroup group;
        PixelSize frameSize;
        Size imageSize;
        // A user picture sets the frame from the effect area and gives its own size to the recipe;
        // otherwise the recipe's sample picture, or the landscape, fills the 1920x1080 sample
        // frame.
        LibraryThumbnailSubject.Picture? picture = subject?.EffectPicture;
        if (picture is not null)
        {
            frameSize = FrameAround(subject!.EffectArea);
            imageSize = picture.Size;
            group = new DrawableGroup { Children = { CreateImage(picture) } };
        }
        else
        {
            frameSize = LibraryThumbnailSamples.FrameSize;
            imageSize = frameSize.ToSize(1);
            group = LibraryThumbnailSamples.CreateEffectSubject(recipe?.Sample ?? LibraryThumbnailSample.Landscape);
        }

        group.FilterEffect.Value = effect;
        // The recipe runs after the effect is attached to the group and before configure, so
        // settings made by the caller override the recipe's.
        recipe?.Apply(effect, new LibraryThumbnailContext(group, EffectLength, imageSize));
        configure?.Invoke(effect);

        return CreateScene(frameSize, EffectLength,
            CreateElement(LibraryThumbnailSamples.CreateBackdrop(frameSize), MediaTime.Zero, EffectLength, zIndex: 0),
            CreateElement(group, MediaTime.Zero, EffectLength, zIndex: 1));
    }

    private static (Scene Scene, Func<int, MediaTime>? TimeOf) CreateTransitionScene(Type type, LibraryThumbnailSubject? subject)
    {
        MediaTime loop = TransitionHold + TransitionLength + TransitionHold + TransitionLength;
        // A subject that declares sides but lacks one of them takes the one-sided path.
        if (subject is { HasTransitionSides: true } && (subject.TransitionFrom is null || subject.TransitionTo is null))
        {
            return CreateOneSideScene(type, subject, loop);
        }

        Func<Drawable> a, b;
        PixelSize frameSize;
        LibraryThumbnailSubject.Picture? from = subject?.TransitionFrom, to = subject?.TransitionTo;
        // Sides are built through factories because each element needs its own drawable, and the
        // first clip is created twice.
        if (from is not null && to is not null)
        {
            frameSize = FrameAround(from.Size);
            a = () => CreateImage(from);
            b = () => CreateImage(to);
        }
        else
        {
            frameSize = LibraryThumbnailSamples.FrameSize;
            a = () => LibraryThumbnailSamples.CreateClip(false);
            b = () => LibraryThumbnailSamples.CreateClip(true);
        }

        // The sequence goes from the first clip to the second and back to the first, so that
        // it loops.

        Element a1 = CreateElement(a(), MediaTime.Zero, TransitionHold + TransitionLength, zIndex: 1);
        // a1 holds clip A and leaves through its transition by hold+length. Clip B then stands
        // alone for one hold, and b1 brings clip A back in over the last TransitionLength, ending
        // at loop. TimeOf is null, so frame indices map straight to scene time.
        a1.ExitTransition.Value = CreateTransition(type, loop, frameSize);
        Element b1 = CreateElement(a(), loop - TransitionLength, TransitionLength, zIndex: 1);
        b1.EnterTransition.Value = CreateTransition(type, loop, frameSize);
        return (CreateScene(frameSize, loop,
            CreateElement(LibraryThumbnailSamples.CreateBackdrop(frameSize), MediaTime.Zero, loop, zIndex: 0),
            a1,
            CreateElement(b(), TransitionHold + TransitionLength, TransitionHold, zIndex: 1),
            b1), null);
    }

    // A subject with only one side shows that one picture entering or leaving over the backdrop.
    // The frames of the sequence are mapped onto the single transition, played forwards and
    // then backwards, with the picture held between.
    private static (Scene Scene, Func<int, MediaTime>? TimeOf) CreateOneSideScene(Type type,
        LibraryThumbnailSubject subject, MediaTime loop)
    {
        // Only the destination picture given means it enters over the backdrop; otherwise the
        // source picture leaves.
        bool entering = subject.TransitionFrom is null;
        LibraryThumbnailSubject.Picture picture = (subject.TransitionFrom ?? subject.TransitionTo)!;
        PixelSize frameSize = FrameAround(picture.Size);
        // start..end is the transition window, and the scene ends one hold later, at last.
        MediaTime start = TransitionHold, end = start + TransitionLength, last = end + TransitionHold;

        // An entering picture spans start to last and a leaving one spans 0 to end, so in both
        // cases its transition covers start..end.
        Element element = entering
            ? CreateElement(CreateImage(picture), start, last - start, zIndex: 1)
            : CreateElement(CreateImage(picture), MediaTime.Zero, end, zIndex: 1);
        if (entering)
        {
            element.EnterTransition.Value = CreateTransition(type, loop, frameSize);
        }
        else
        {
            element.ExitTransition.Value = CreateTransition(type, loop, frameSize);
        }

        Scene scene = CreateScene(frameSize, last,
            CreateElement(LibraryThumbnailSamples.CreateBackdrop(frameSize), MediaTime.Zero, last, zIndex: 0),
            element);

        // The sheet still has 2*(h+l) frames while this scene is only 2h+l long, so TimeOf
        // replaces the default mapping of index to frame.
        int h = s_transitionHoldFrames, l = s_transitionLengthFrames;
        // shown is a time when the picture is fully visible and gone a time when only the backdrop
        // shows: end and 0 for entering, 0 and end for leaving.
        MediaTime shown = entering ? end : MediaTime.Zero, gone = entering ? MediaTime.Zero : end;
        return (scene, TimeOf);

        // At(step) is start plus step frames, so steps 0..l-1 run through the transition window.
        MediaTime At(int step) => start + MediaTime.FromFrames(step, LibraryThumbnailLayout.FrameRate);
        MediaTime TimeOf(int index)
        {
            // There are four phases, each starting with the picture visible: hold shown, play the
            // transition towards gone, hold gone, then play it back towards shown. With h = 6 and
            // l = 24 while entering, index 6 maps to At(23), 29 to At(0), 30 to gone, 36 to At(0)
            // and 59 to At(23).
            if (index < h)
            {
                return shown;
            }

            if (index < h + l)
            {
                return At(entering ? l - 1 - (index - h) : index - h);
            }

            if (index < h + l + h)
            {
                return gone;
            }

            int outgoing = index - (h + l + h);
            return At(entering ? outgoing : l - 1 - outgoing);
        }
    }

    /// <summary>
    /// The recipe gets no group, the loop length and the frame size. Duration is set after it, so
    /// every transition lasts TransitionLength whatever the recipe sets.
    /// </summary>
    private static ClipTransition CreateTransition(Type type, MediaTime loop, PixelSize frame)
    {
        var transition = (ClipTransition)Activator.CreateInstance(type)!;
        LibraryThumbnailRecipes.Recipe? recipe = LibraryThumbnailRecipes.Find(type);
        recipe?.Apply(transition, new LibraryThumbnailContext(null, loop, frame.ToSize(1)));
        transition.Duration.Value = TransitionLength;
        return transition;
    }

    /// <summary>
    /// Scales the picture from its pixel count to its stated size, with 100 when the two match;
    /// 4000 pixels shown at 2000 gives 50.
    /// </summary>
    private static SourceImage CreateImage(LibraryThumbnailSubject.Picture picture)
    {
        return CreateImage(picture.Source,
            100f * picture.Size.Width / picture.Pixels.Width,
            100f * picture.Size.Height / picture.Pixels.Height);
    }

    internal static SourceImage CreateImage(ImageSource source, float scaleX, float scaleY)
    {
        return new()
        {
            Source = { Expression = new SharedValueExpression<ImageSource>(source) },
            Transform =
            {
                Value = new ScaleTransform { ScaleX = { Value = scaleX }, ScaleY = { Value = scaleY } }
            }
        };
    }

    private static Element CreateElement(Drawable drawable, MediaTime start, MediaTime length, int zIndex)
    {
        var element = new Element
        {
            Start = { Value = start },
            Length = { Value = length },
            ZIndex = { Value = zIndex }
        };
        element.AddObject(drawable);
        return element;
    }

    internal static Scene CreateScene(PixelSize frameSize, MediaTime duration, params ReadOnlySpan<Element> elements)
    {
        return DetachedScene.Create("beutl-library-thumbnail", "thumbnail.scene", frameSize, duration, elements);
    }

    internal static SceneRenderer CreateRenderer(Scene scene, SceneRenderServices services, float scale)
    {
        // Thumbnails are rendered without the render cache.
        var renderer = new SceneRenderer(scene, services, default(RenderIntent),
            scale, false, WorkingScaleCeiling.Preview(scale));
        // If setting the cache option throws, the renderer is disposed before the exception is
        // rethrown, so it is not left undisposed.
        try
        {
            renderer.CacheOptions = Graphics.Rendering.Cache.RenderCacheOptions.Disabled;
        }
        catch
        {
            renderer.Dispose();
            throw;
        }

        return renderer;
    }

    /// <summary>
    /// Everything about a GPU render context and its objects lives on the render thread, so the
    /// scene, its renderer, the bitmap it is drawn into and the sheet being packed are only ever
    /// created and released through <see cref="RenderThread.Dispatcher"/>.
    /// </summary>
    private sealed partial class Session : IDisposable
    {
        private readonly Type _type;
        /// <summary>
        /// Set only for one-sided transitions; when null, the frame index is used as the scene
        /// frame.
        /// </summary>
        private readonly Func<int, MediaTime>? _timeOf;
        private readonly SceneRenderer _renderer;
        /// <summary>
        /// Created from the renderer on the first frame, then reused for every later frame.
        /// </summary>
        private Bitmap? _snapshot;
        /// <summary>
        /// Null after TakeSheet or Dispose, and TryRenderFrame then returns false.
        /// </summary>
        private Bitmap? _sheet;

        public static Session? TryCreate(SceneRenderServices services, Type type, LibraryThumbnailLayout layout,
            LibraryThumbnailSubject? subject, bool stillOnly, Action<FilterEffect>? configureEffect)
        {
            try
            {
                Scene scene;
                Func<int, MediaTime>? timeOf;
                if (type.IsAssignableTo(typeof(ClipTransition)))
                {
                    (scene, timeOf) = CreateTransitionScene(type, subject);
                }
                else
                {
                    scene = CreateEffectScene(type, subject, configureEffect);
                    timeOf = null;
                }

                // A still gets a sheet of one frame; otherwise the sheet takes the layout's full
                // size.
                return new Session(services, type, scene, timeOf, stillOnly ? LibraryThumbnailLayout.FrameSize : layout.SheetSize);
            }
            catch (Exception ex)
            {
                // One thumbnail failing does not have to take the whole batch down with it.
                s_logger.LogDebug(ex, "Could not set up the library thumbnail of {Type}.", type);
                return null;
            }
        }

        /// <summary>
        /// Renders the frame at <paramref name="index"/> and copies it into <paramref name="cell"/>
        /// of the sheet, returning whether it succeeded.
        /// </summary>
        public bool TryRenderFrame(int index, PixelRect cell)
        {
            if (_sheet is null)
            {
                return false;
            }

            try
            {
                MediaTime time = _timeOf?.Invoke(index) ?? MediaTime.FromFrames(index, LibraryThumbnailLayout.FrameRate);
                CompositionFrame frame = _renderer.Compositor.EvaluateGraphics(time, LibraryThumbnailLayout.FrameRate);
                _renderer.Render(frame);

                _snapshot ??= _renderer.CreateSnapshotBitmap();
                _renderer.SnapshotInto(_snapshot);

                // Each snapshot is converted to premultiplied sRGB BGRA before the copy, and the
                // converted bitmap is disposed even if the copy throws.
                Bitmap normalized = _snapshot.Convert(BitmapColorType.Bgra8888, BitmapAlphaType.Premul, BitmapColorSpace.Srgb);
                try
                {
                    _sheet.CopyFrom(normalized, cell);
                }
                finally
                {
                    normalized.Dispose();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level and reported as false, which makes
                // RenderAsync give up on the whole thumbnail.
                s_logger.LogDebug(ex, "Could not draw frame {Index} of the library thumbnail of {Type}.", index, _type);
                return false;
            }
        }

        /// <summary>
        /// Hands the sheet over to the caller, who owns it from then on.
        /// </summary>
        public Bitmap? TakeSheet()
        {
            Bitmap? sheet = _sheet;
            _sheet = null;
            return sheet;
        }

        /// <summary>
        /// Frees the sheet only if it was not taken.
        /// </summary>
        public void Dispose()
        {
            _renderer.Dispose();
            _snapshot?.Dispose();
            _snapshot = null;
            _sheet?.Dispose();
            _sheet = null;
        }
    }
}

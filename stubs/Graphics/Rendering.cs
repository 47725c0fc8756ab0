/*
 * STAND-IN for the editor's renderer (a GPU render graph with caches and working scales), which is a
 * renderer and is not rebuilt here. It draws the visible drawables of a frame simply with SkiaSharp
 * into a frame-sized bitmap: rectangles with solid or gradient fills, pictures, and groups, each
 * placed at its position through its transform. Filter effects, transitions and text are not
 * drawn. Render nodes only record which drawable they hold; rasterizing draws them the same way.
 */
using Beutl.Composition;
using Beutl.Engine;
using Beutl.Graphics.Rendering.Cache;
using Beutl.Graphics.Shapes;
using Beutl.Graphics.Transformation;
using Beutl.Media;
using Beutl.Media.Source;
using Beutl.ProjectSystem;
using Beutl.Threading;
using SkiaSharp;

namespace Beutl.Graphics.Rendering.Cache
{
    public sealed record RenderCacheOptions(bool IsEnabled)
    {
        public static RenderCacheOptions Disabled { get; } = new(false);
    }
}

namespace Beutl.Graphics.Rendering
{
    /// <summary>The thread that renders.</summary>
    public static class RenderThread
    {
        public static Dispatcher Dispatcher { get; } = new("Render");
    }

    public enum RenderIntent
    {
        Export,
        Preview
    }

    public enum RenderRequestPurpose
    {
        Export,
        Preview
    }

    /// <summary>The largest working scale a render may use.</summary>
    public readonly record struct WorkingScaleCeiling(float Scale)
    {
        public static WorkingScaleCeiling Preview(float scale) => new(scale);
    }

    /// <summary>The largest buffer a rasterization may allocate, by its longest edge.</summary>
    public sealed record BufferDimensionBudget(int MaxDimension)
    {
        public static BufferDimensionBudget Named(int maxDimension) => new(maxDimension);
    }

    /// <summary>Makes the surfaces a render draws into; the stand-in always draws into memory.</summary>
    public interface IRenderTargetFactory;

    public abstract class RenderNode : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    public sealed class ContainerRenderNode : RenderNode
    {
        public List<RenderNode> Children { get; } = [];

        public void AddChild(RenderNode node) => Children.Add(node);
    }

    /// <summary>Holds the drawable a graphics context recorded into it.</summary>
    public sealed class DrawableRenderNode(Drawable.Resource drawable) : RenderNode
    {
        public Drawable.Resource Drawable { get; internal set; } = drawable;
    }

    /// <summary>Records drawing into a render node.</summary>
    public sealed class GraphicsContext2D(DrawableRenderNode node, Size size, float scale) : IDisposable
    {
        public Size Size { get; } = size;

        public float Scale { get; } = scale;

        public void DrawDrawable(Drawable.Resource drawable) => node.Drawable = drawable;

        public void Dispose()
        {
        }
    }

    public sealed class RenderNodeRenderRequest
    {
        public RenderIntent Intent { get; init; }

        public Rect TargetDomain { get; init; }

        public float OutputScale { get; init; } = 1;

        public WorkingScaleCeiling MaxWorkingScale { get; init; }

        public RenderCacheOptions? CacheOptions { get; init; }

        public RenderRequestPurpose Purpose { get; init; }
    }

    public sealed class RenderNodeRasterization(Bitmap? bitmap) : IDisposable
    {
        public Bitmap? Bitmap { get; } = bitmap;

        public void Dispose() => Bitmap?.Dispose();
    }

    public sealed class RenderNodeRenderer(RenderNode root, RenderNodeRenderRequest request, IRenderTargetFactory? targetFactory = null) : IDisposable
    {
        /// <summary>Draws the recorded drawables over the target domain at the output scale, within the budget.</summary>
        public RenderNodeRasterization Rasterize(object? state, BufferDimensionBudget budget)
        {
            // This stub reads only the target domain and output scale: state, the target factory,
            // intent, cache options, working-scale ceiling and purpose are ignored, where the
            // editor's renderer uses them; a 4000-wide domain with a 2000 budget and output scale
            // 1 draws at 0.5.
            float scale = Math.Min(request.OutputScale, budget.MaxDimension / Math.Max(1, Math.Max(request.TargetDomain.Width, request.TargetDomain.Height)));
            var bitmap = new Bitmap(Math.Max(1, (int)Math.Ceiling(request.TargetDomain.Width * scale)), Math.Max(1, (int)Math.Ceiling(request.TargetDomain.Height * scale)));
            using var canvas = new SKCanvas(bitmap.SKBitmap);
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(scale);
            canvas.Translate(-request.TargetDomain.X, -request.TargetDomain.Y);
            SkiaDrawing.Draw(canvas, Flatten(root));
            return new RenderNodeRasterization(bitmap);
        }

        private static IEnumerable<Drawable.Resource> Flatten(RenderNode node) => node switch
        {
            ContainerRenderNode container => container.Children.SelectMany(Flatten),
            DrawableRenderNode drawable => [drawable.Drawable],
            _ => []
        };

        public void Dispose()
        {
        }
    }

    /// <summary>Renders frames of a scene into a bitmap of its frame size times the scale.</summary>
    public sealed class SceneRenderer : IDisposable
    {
        private readonly float _scale;
        private readonly SKBitmap _target;

        /// <summary>
        /// This stub ignores intent, useCache and ceiling and redraws each frame in full at the
        /// given scale, unlike the editor's renderer, which caches and picks a working scale from
        /// them; setting CacheOptions here changes nothing.
        /// </summary>
        public SceneRenderer(Scene scene, SceneRenderServices services, RenderIntent intent, float scale, bool useCache, WorkingScaleCeiling ceiling)
        {
            _scale = scale;
            Compositor = new SceneCompositor(scene, services);
            PixelSize size = scene.FrameSize.Value;
            _target = new SKBitmap(Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)), SKColorType.Bgra8888, SKAlphaType.Premul);
        }

        public SceneCompositor Compositor { get; }

        public RenderCacheOptions CacheOptions { get; set; } = RenderCacheOptions.Disabled;

        public void Render(CompositionFrame frame)
        {
            using var canvas = new SKCanvas(_target);
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(_scale);
            SkiaDrawing.Draw(canvas, frame.Objects.OfType<Drawable.Resource>());
        }

        public Bitmap CreateSnapshotBitmap() => new(_target.Width, _target.Height);

        public void SnapshotInto(Bitmap bitmap) => _target.CopyTo(bitmap.SKBitmap);

        public Bitmap Snapshot() => new(_target.Copy());

        public void Dispose()
        {
            Compositor.Dispose();
            _target.Dispose();
        }
    }

    /// <summary>The stand-in's drawing of drawables with SkiaSharp.</summary>
    internal static class SkiaDrawing
    {
        public static void Draw(SKCanvas canvas, IEnumerable<Drawable.Resource> drawables)
        {
            foreach (Drawable.Resource resource in drawables) Draw(canvas, resource.Drawable, new CompositionContext(resource.Time));
        }

        private static void Draw(SKCanvas canvas, Drawable drawable, CompositionContext context)
        {
            canvas.Save();
            Point position = context.Get(drawable.Position);
            canvas.Translate(position.X, position.Y);
            if (context.Get(drawable.Transform) is { } transform) Apply(canvas, transform, context);
            switch (drawable)
            {
                case RectShape rect:
                    using (SKPaint paint = CreatePaint(context.Get(rect.Fill), context.Get(rect.Width), context.Get(rect.Height), context))
                        canvas.DrawRect(0, 0, context.Get(rect.Width), context.Get(rect.Height), paint);
                    break;
                case SourceImage image when context.Get(image.Source) is { } source:
                    using (ImageSource.Resource picture = source.ToResource(context))
                    {
                        if (picture.Bitmap is { } bitmap) canvas.DrawBitmap(bitmap.SKBitmap, 0, 0);
                    }

                    break;
                case DrawableGroup or DrawableDecorator:
                    IEnumerable<Drawable> children = drawable is DrawableGroup group ? group.Children : ((DrawableDecorator)drawable).Children;
                    foreach (Drawable child in children.Where(child => child.IsEnabled.Value)) Draw(canvas, child, context);
                    break;
            }

            canvas.Restore();
        }

        private static void Apply(SKCanvas canvas, Transform transform, CompositionContext context)
        {
            switch (transform)
            {
                case TranslateTransform translate:
                    canvas.Translate(context.Get(translate.X), context.Get(translate.Y));
                    break;
                case ScaleTransform scale:
                    canvas.Scale(context.Get(scale.ScaleX) / 100, context.Get(scale.ScaleY) / 100);
                    break;
                case RotationTransform rotation:
                    canvas.RotateDegrees(context.Get(rotation.Rotation));
                    break;
                case TransformGroup group:
                    foreach (Transform child in group.Children) Apply(canvas, child, context);
                    break;
            }
        }

        private static SKPaint CreatePaint(Brush? brush, float width, float height, CompositionContext context)
        {
            var paint = new SKPaint { IsAntialias = true };
            byte alpha = (byte)Math.Clamp(brush is null ? 0 : context.Get(brush.Opacity) * 2.55f, 0, 255);
            SKPoint At(RelativePoint point) => point.Unit == RelativeUnit.Relative ? new(point.X * width, point.Y * height) : new(point.X, point.Y);
            SKColor[] Colors(GradientBrush gradient) => [.. gradient.GradientStops.Select(stop => new SKColor(stop.Color.R, stop.Color.G, stop.Color.B, stop.Color.A))];
            float[] Offsets(GradientBrush gradient) => [.. gradient.GradientStops.Select(stop => stop.Offset)];
            switch (brush)
            {
                case SolidColorBrush solid:
                    Color color = context.Get(solid.Color);
                    paint.Color = new SKColor(color.R, color.G, color.B, color.A);
                    break;
                case LinearGradientBrush linear:
                    paint.Shader = SKShader.CreateLinearGradient(At(context.Get(linear.StartPoint)), At(context.Get(linear.EndPoint)), Colors(linear), Offsets(linear), SKShaderTileMode.Clamp);
                    break;
                case RadialGradientBrush radial:
                    paint.Shader = SKShader.CreateRadialGradient(new SKPoint(width / 2, height / 2), Math.Max(width, height) * context.Get(radial.Radius) / 100,
                        Colors(radial), Offsets(radial), SKShaderTileMode.Clamp);
                    break;
            }

            paint.ColorFilter = SKColorFilter.CreateBlendMode(new SKColor(255, 255, 255, alpha), SKBlendMode.DstIn);
            return paint;
        }
    }
}

using Beutl.Engine;
using Beutl.Media;

namespace Beutl.Graphics
{
    /// <summary>An object that draws into the frame at its position.</summary>
    public abstract class Drawable : EngineObject
    {
        public IProperty<Point> Position { get; } = new Property<Point>(nameof(Position), default);

        public IExpressionProperty<Transformation.Transform?> Transform { get; } = new Property<Transformation.Transform?>(nameof(Transform), null);

        public IExpressionProperty<Effects.FilterEffect?> FilterEffect { get; } = new Property<Effects.FilterEffect?>(nameof(FilterEffect), null);

        /// <summary>The drawable as rendering sees it at one time; rendering hands it to the renderer's context.</summary>
        public new sealed class Resource(Drawable drawable, MediaTime time) : EngineObject.Resource(drawable, time)
        {
            public Drawable Drawable { get; } = drawable;

            public void Render(Rendering.GraphicsContext2D context) => context.DrawDrawable(this);
        }
    }
}

namespace Beutl.Graphics.Shapes
{
    /// <summary>A drawn block of text.</summary>
    public class TextBlock : Drawable
    {
        public IExpressionProperty<string?> Text { get; } = new Property<string?>(nameof(Text), null);

        public IProperty<FontFamily?> FontFamily { get; } = new Property<FontFamily?>(nameof(FontFamily), null);
    }
}

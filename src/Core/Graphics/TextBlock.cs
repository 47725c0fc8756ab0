using Beutl.Engine;
using Beutl.Media;

namespace Beutl.Graphics
{
    /// <summary>An object that draws into the frame at its position.</summary>
    public abstract class Drawable : EngineObject
    {
        public IProperty<Point> Position { get; } = new Property<Point>(nameof(Position), default);

        public IExpressionProperty<Effects.FilterEffect?> FilterEffect { get; } = new Property<Effects.FilterEffect?>(nameof(FilterEffect), null);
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

using Beutl.Engine;

namespace Beutl.Graphics.Shapes;

/// <summary>A drawn block of text.</summary>
public class TextBlock : EngineObject
{
    public IExpressionProperty<string?> Text { get; } = new Property<string?>(nameof(Text), null);
}

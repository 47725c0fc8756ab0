using Beutl.Engine;
using Beutl.Media;

namespace Beutl.Composition;

/// <summary>What an object is composed for: shared by every output, or one of them.</summary>
public enum CompositionTarget
{
    Shared,
    Main,
    LocalGraphicsContext,
    LocalAudioEngine
}

/// <summary>The time and frame rate at which property values are read while composing.</summary>
public sealed class CompositionContext(MediaTime time)
{
    public MediaTime Time { get; set; } = time;

    public Rational FrameRate { get; init; }

    /// <summary>The property's value at <see cref="Time"/>: its expression's result when it has one.</summary>
    public T Get<T>(IProperty<T> property)
        => property is IExpressionProperty<T> expression ? expression.Evaluate(new EvaluationContext(Time)) : property.Value;
}

/// <summary>What a scene shows at one time: its frame size and the drawables in drawing order.</summary>
public sealed record CompositionFrame(PixelSize Size, MediaTime Time, IReadOnlyList<EngineObject.Resource> Objects);

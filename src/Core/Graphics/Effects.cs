using Beutl.Collections;
using Beutl.Engine;
using Beutl.Graphics;
using Beutl.NodeGraph;

namespace Beutl.Graphics.Effects
{
    /// <summary>An effect applied to what a drawable draws.</summary>
    public abstract class FilterEffect : EngineObject;

    /// <summary>Effects applied one after another.</summary>
    public sealed class FilterEffectGroup : FilterEffect
    {
        public CoreList<FilterEffect> Children { get; } = [];
    }

    /// <summary>An effect computed by a node graph.</summary>
    public sealed class NodeGraphFilterEffect : FilterEffect
    {
        public IProperty<GraphModel?> Model { get; } = new Property<GraphModel?>(nameof(Model), null);
    }

    /// <summary>Applies the effect that <see cref="Target"/> refers to.</summary>
    public sealed class FilterEffectPresenter : FilterEffect
    {
        public IExpressionProperty<FilterEffect?> Target { get; } = new Property<FilterEffect?>(nameof(Target), null);
    }

    /// <summary>Applies another effect later in time.</summary>
    public sealed class DelayAnimationEffect : FilterEffect
    {
        public IExpressionProperty<FilterEffect?> Effect { get; } = new Property<FilterEffect?>(nameof(Effect), null);
    }
}

namespace Beutl.Graphics
{
    /// <summary>A drawable computed by a node graph.</summary>
    public sealed class NodeGraphDrawable : Drawable
    {
        public IProperty<GraphModel?> Model { get; } = new Property<GraphModel?>(nameof(Model), null);
    }

    /// <summary>Draws the drawable that <see cref="Target"/> refers to.</summary>
    public sealed class DrawablePresenter : Drawable
    {
        public IExpressionProperty<Drawable?> Target { get; } = new Property<Drawable?>(nameof(Target), null);
    }
}

namespace Beutl.Media
{
    /// <summary>Paints with what a drawable draws.</summary>
    public sealed class DrawableBrush : EngineObject
    {
        public IExpressionProperty<Drawable?> Drawable { get; } = new Property<Drawable?>(nameof(Drawable), null);
    }
}

namespace Beutl.Graphics3D.Textures
{
    /// <summary>A 3D texture taken from what a drawable draws.</summary>
    public sealed class DrawableTextureSource : EngineObject
    {
        public IExpressionProperty<Drawable?> Drawable { get; } = new Property<Drawable?>(nameof(Drawable), null);
    }
}

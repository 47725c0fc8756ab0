/*
 * A property can be split into components only if it is an animatable expression property whose
 * value type ComponentAnimations supports.
 */
using Beutl.Animation;
using Beutl.Animation.Easings;

namespace Beutl.Editor.Components.KeyFrameAnimation;

internal static class ComponentSeparation
{
    public static bool CanSeparate(IProperty property)
    {
        return property is IExpressionProperty { IsAnimatable: true }
               && ComponentAnimations.IsSupported(property.ValueType);
    }
}

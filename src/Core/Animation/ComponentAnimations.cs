using Beutl.Graphics;
using Beutl.Media;

namespace Beutl.Animation;

/// <summary>The value types whose parts (e.g. a colour's channels) can be animated each on its own.</summary>
public static class ComponentAnimations
{
    private static readonly HashSet<Type> s_supported = [typeof(Color), typeof(Point), typeof(Size), typeof(PixelPoint), typeof(RelativePoint)];

    public static bool IsSupported(Type valueType) => s_supported.Contains(valueType);
}

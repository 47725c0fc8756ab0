namespace Beutl.Animation.Easings;

/// <summary>How a key frame's value moves from the previous one: maps progress 0..1 to eased progress.</summary>
public abstract class Easing
{
    public abstract float Ease(float progress);
}

using Beutl.Collections;

namespace Beutl.Animation;

/// <summary>A value that a key-frame animation reaches at a time.</summary>
public interface IKeyFrame
{
    IProperty<MediaTime> KeyTime { get; }

    object? Value { get; }
}

public abstract class KeyFrame : CoreObject, IKeyFrame
{
    public IProperty<MediaTime> KeyTime { get; } = new Property<MediaTime>(nameof(KeyTime), MediaTime.Zero);

    object? IKeyFrame.Value => GetValue();

    protected abstract object? GetValue();
}

public sealed class KeyFrame<T> : KeyFrame
{
    public IProperty<T?> Value { get; } = new Property<T?>(nameof(Value), default);

    protected override object? GetValue() => Value.Value;
}

/// <summary>A property's animation through its key frames.</summary>
public interface IKeyFrameAnimation
{
    /// <summary>Whether key times count from the scene's start rather than the element's.</summary>
    IProperty<bool> UseGlobalClock { get; }

    IReadOnlyList<IKeyFrame> KeyFrames { get; }
}

public sealed class KeyFrameAnimation<T> : CoreObject, IKeyFrameAnimation
{
    public IProperty<bool> UseGlobalClock { get; } = new Property<bool>(nameof(UseGlobalClock), false);

    public CoreList<KeyFrame<T>> KeyFrames { get; } = [];

    IReadOnlyList<IKeyFrame> IKeyFrameAnimation.KeyFrames => KeyFrames;
}

/// <summary>A property that a key-frame animation can drive.</summary>
public interface IAnimatablePropertyAdapter
{
    IKeyFrameAnimation? Animation { get; set; }
}

public static class KeyFrameAnimationExtensions
{
    public static IKeyFrameAnimation? GetKeyFrameAnimation(this IProperty property) => (property as IAnimatablePropertyAdapter)?.Animation;

    public static KeyFrameAnimation<T>? GetKeyFrameAnimation<T>(this IProperty<T> property) => GetKeyFrameAnimation((IProperty)property) as KeyFrameAnimation<T>;
}

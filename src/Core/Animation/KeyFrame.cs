namespace Beutl.Animation;

/// <summary>A value that a key-frame animation reaches at a time.</summary>
public interface IKeyFrame
{
}

public abstract class KeyFrame : CoreObject, IKeyFrame
{
}

/// <summary>A property's animation through its key frames.</summary>
public interface IKeyFrameAnimation
{
}

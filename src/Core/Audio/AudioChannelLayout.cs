namespace Beutl.Audio;

/// <summary>Where a channel's speaker stands.</summary>
public enum AudioSpeaker
{
    FrontLeft,
    FrontRight,
    FrontCenter,
    LowFrequency,
    BackLeft,
    BackRight,
    SideLeft,
    SideRight
}

/// <summary>A scene's speaker setup; the value is its channel count.</summary>
public enum AudioSpeakerLayout
{
    Mono = 1,
    Stereo = 2,
    Surround51 = 6,
    Surround71 = 8
}

/// <summary>The channels of audio and, when known, the speaker each one feeds.</summary>
public sealed record AudioChannelLayout(int ChannelCount, IReadOnlyList<AudioSpeaker>? Speakers = null)
{
    public bool HasPositions => Speakers is not null;

    /// <summary>The usual speakers for a channel count (mono, stereo, 5.1, 7.1); other counts have no positions.</summary>
    public static AudioChannelLayout GetDefault(int channelCount) => new(channelCount, channelCount switch
    {
        1 => [AudioSpeaker.FrontCenter],
        2 => [AudioSpeaker.FrontLeft, AudioSpeaker.FrontRight],
        6 => [AudioSpeaker.FrontLeft, AudioSpeaker.FrontRight, AudioSpeaker.FrontCenter, AudioSpeaker.LowFrequency, AudioSpeaker.BackLeft, AudioSpeaker.BackRight],
        8 => [AudioSpeaker.FrontLeft, AudioSpeaker.FrontRight, AudioSpeaker.FrontCenter, AudioSpeaker.LowFrequency, AudioSpeaker.BackLeft, AudioSpeaker.BackRight, AudioSpeaker.SideLeft, AudioSpeaker.SideRight],
        _ => null
    });
}

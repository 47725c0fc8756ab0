using Beutl.Audio;
using Beutl.Collections;
using Beutl.Engine;
using Beutl.Graphics;
using Beutl.Media;
using Beutl.Media.Source;
using Beutl.ProjectSystem;

namespace Beutl.Engine
{
    /// <summary>An object that plays a stretch of its source: from <see cref="OffsetPosition"/>, at <see cref="Speed"/> percent.</summary>
    public interface ITimeMappedSource
    {
        IExpressionProperty<float> Speed { get; }

        IExpressionProperty<MediaTime> OffsetPosition { get; }
    }

    public static class MediaTimeMapping
    {
        /// <summary>Whether the controller's time comes from an expression rather than a value.</summary>
        public static bool HasTimeExpression(DrawableTimeController controller)
            => controller.Speed.HasExpression;
    }
}

namespace Beutl.Audio
{
    /// <summary>An object that makes sound.</summary>
    public abstract class Sound : EngineObject;

    /// <summary>Plays a sound file.</summary>
    public sealed class SourceSound : Sound, ITimeMappedSource
    {
        public IExpressionProperty<SoundSource?> Source { get; } = new Property<SoundSource?>(nameof(Source), null);

        public IExpressionProperty<float> Speed { get; } = new Property<float>(nameof(Speed), 100, true);

        public IExpressionProperty<MediaTime> OffsetPosition { get; } = new Property<MediaTime>(nameof(OffsetPosition), MediaTime.Zero);
    }

    /// <summary>Sounds played together.</summary>
    public sealed class SoundGroup : Sound
    {
        public CoreList<Sound> Children { get; } = [];
    }
}

namespace Beutl.ProjectSystem
{
    /// <summary>Plays the sound of another scene.</summary>
    public sealed class SceneSound : Sound, ITimeMappedSource
    {
        public IExpressionProperty<Scene?> ReferencedScene { get; } = new Property<Scene?>(nameof(ReferencedScene), null);

        public IExpressionProperty<float> Speed { get; } = new Property<float>(nameof(Speed), 100, true);

        public IExpressionProperty<MediaTime> OffsetPosition { get; } = new Property<MediaTime>(nameof(OffsetPosition), MediaTime.Zero);
    }
}

namespace Beutl.Graphics
{
    /// <summary>Shows a video file.</summary>
    public sealed class SourceVideo : Drawable, ITimeMappedSource
    {
        public IExpressionProperty<VideoSource?> Source { get; } = new Property<VideoSource?>(nameof(Source), null);

        public IExpressionProperty<float> Speed { get; } = new Property<float>(nameof(Speed), 100, true);

        public IExpressionProperty<MediaTime> OffsetPosition { get; } = new Property<MediaTime>(nameof(OffsetPosition), MediaTime.Zero);

        public IProperty<bool> IsLoop { get; } = new Property<bool>(nameof(IsLoop), false);

        public IProperty<VideoDeinterlaceOptions> Deinterlace { get; } = new Property<VideoDeinterlaceOptions>(nameof(Deinterlace), default);

        public VideoDeinterlaceOptions GetDeinterlaceOptions() => Deinterlace.Value;

        /// <summary>The video whose <see cref="Source"/> is <paramref name="property"/>, if any.</summary>
        public static SourceVideo? FindSourceOwner(IProperty? property)
            => property is Property<VideoSource?> { Owner: SourceVideo video } && video.Source == property ? video : null;
    }

    /// <summary>Drawables drawn together.</summary>
    public sealed class DrawableGroup : Drawable
    {
        public CoreList<Drawable> Children { get; } = [];
    }

    /// <summary>Drawables drawn through a shared transform and effect.</summary>
    public sealed class DrawableDecorator : Drawable
    {
        public CoreList<Drawable> Children { get; } = [];
    }

    /// <summary>Shows another scene.</summary>
    public sealed class SceneDrawable : Drawable, ITimeMappedSource
    {
        public IExpressionProperty<Scene?> ReferencedScene { get; } = new Property<Scene?>(nameof(ReferencedScene), null);

        public IExpressionProperty<float> Speed { get; } = new Property<float>(nameof(Speed), 100, true);

        public IExpressionProperty<MediaTime> OffsetPosition { get; } = new Property<MediaTime>(nameof(OffsetPosition), MediaTime.Zero);
    }

    /// <summary>Plays another drawable at its own time and speed.</summary>
    public sealed class DrawableTimeController : Drawable
    {
        public IExpressionProperty<Drawable?> Target { get; } = new Property<Drawable?>(nameof(Target), null);

        public IExpressionProperty<float> Speed { get; } = new Property<float>(nameof(Speed), 100, true);
    }

    /// <summary>Shows what the layers above it draw: the next <see cref="Count"/> layers, or all when null.</summary>
    public sealed class PortalObject : Drawable
    {
        public IExpressionProperty<int?> Count { get; } = new Property<int?>(nameof(Count), null);
    }
}

namespace Beutl.Graphics3D
{
    /// <summary>Drawables placed in 3D space.</summary>
    public sealed class DrawableObject3D : Drawable
    {
        public CoreList<Drawable> Children { get; } = [];
    }

    /// <summary>Drawables extruded into 3D shapes.</summary>
    public sealed class Extrusion3D : Drawable
    {
        public CoreList<Drawable> Children { get; } = [];
    }
}

namespace Beutl.Graphics.Transitions
{
    /// <summary>An effect that leads from one element into the next.</summary>
    public abstract class Transition : EngineObject
    {
        public IProperty<MediaTime> Duration { get; } = new Property<MediaTime>(nameof(Duration), MediaTime.FromSeconds(1));
    }

    /// <summary>A transition between two clips of a layer.</summary>
    public abstract class ClipTransition : Transition;
}

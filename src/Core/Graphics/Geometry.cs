using Beutl.Collections;
using Beutl.Engine;
using Beutl.Media;

namespace Beutl.Graphics
{
    /// <summary>A width and height in scene units.</summary>
    public readonly record struct Size(float Width, float Height);

    /// <summary>A rectangle in scene units.</summary>
    public readonly record struct Rect(float X, float Y, float Width, float Height)
    {
        public Rect(Point position, Size size)
            : this(position.X, position.Y, size.Width, size.Height)
        {
        }
    }

    /// <summary>A 2D affine transform: x' = M11 x + M21 y + M31, y' = M12 x + M22 y + M32.</summary>
    public readonly record struct Matrix(float M11, float M12, float M21, float M22, float M31, float M32)
    {
        public static Matrix Identity => new(1, 0, 0, 1, 0, 0);
    }

    /// <summary>How a drawable's pixels combine with what lies below.</summary>
    public enum BlendMode
    {
        SrcOver,
        SrcATop,
        Multiply,
        Screen,
        Overlay
    }
}

namespace Beutl.Graphics.Transformation
{
    /// <summary>Moves, scales or turns what a drawable draws.</summary>
    public abstract class Transform : EngineObject;

    public sealed class TranslateTransform : Transform
    {
        public IExpressionProperty<float> X { get; } = new Property<float>(nameof(X), 0, true);

        public IExpressionProperty<float> Y { get; } = new Property<float>(nameof(Y), 0, true);
    }

    /// <summary>Scales by <see cref="ScaleX"/> and <see cref="ScaleY"/> percent.</summary>
    public sealed class ScaleTransform : Transform
    {
        public IExpressionProperty<float> ScaleX { get; } = new Property<float>(nameof(ScaleX), 100, true);

        public IExpressionProperty<float> ScaleY { get; } = new Property<float>(nameof(ScaleY), 100, true);
    }

    /// <summary>Turns by <see cref="Rotation"/> degrees.</summary>
    public sealed class RotationTransform : Transform
    {
        public IExpressionProperty<float> Rotation { get; } = new Property<float>(nameof(Rotation), 0, true);
    }

    /// <summary>Transforms applied one after another.</summary>
    public sealed class TransformGroup : Transform
    {
        public CoreList<Transform> Children { get; } = [];
    }
}

namespace Beutl.Media
{
    public readonly record struct PixelPoint(int X, int Y);

    /// <summary>A rectangle in whole pixels.</summary>
    public readonly record struct PixelRect(int X, int Y, int Width, int Height)
    {
        public PixelRect(PixelSize size)
            : this(0, 0, size.Width, size.Height)
        {
        }
    }

    public enum RelativeUnit
    {
        Relative,
        Absolute
    }

    /// <summary>A point given as a fraction of a box (relative) or in units from its corner (absolute).</summary>
    public readonly record struct RelativePoint(float X, float Y, RelativeUnit Unit)
    {
        public static RelativePoint TopLeft => new(0, 0, RelativeUnit.Relative);

        public static RelativePoint BottomRight => new(1, 1, RelativeUnit.Relative);
    }

    public static class Colors
    {
        public static Color White => Color.FromRgb(255, 255, 255);

        public static Color Black => Color.FromRgb(0, 0, 0);
    }

    /// <summary>What a shape is filled or stroked with.</summary>
    public abstract class Brush : EngineObject
    {
        /// <summary>In percent.</summary>
        public IExpressionProperty<float> Opacity { get; } = new Property<float>(nameof(Opacity), 100, true);
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color) => Color.Value = color;

        public IExpressionProperty<Color> Color { get; } = new Property<Color>(nameof(Color), default, true);
    }

    public sealed record GradientStop(Color Color, float Offset);

    public abstract class GradientBrush : Brush
    {
        public CoreList<GradientStop> GradientStops { get; } = [];
    }

    public sealed class LinearGradientBrush : GradientBrush
    {
        public IExpressionProperty<RelativePoint> StartPoint { get; } = new Property<RelativePoint>(nameof(StartPoint), RelativePoint.TopLeft, true);

        public IExpressionProperty<RelativePoint> EndPoint { get; } = new Property<RelativePoint>(nameof(EndPoint), RelativePoint.BottomRight, true);
    }

    /// <summary>A gradient out from the centre; <see cref="Radius"/> is in percent of the box.</summary>
    public sealed class RadialGradientBrush : GradientBrush
    {
        public IExpressionProperty<float> Radius { get; } = new Property<float>(nameof(Radius), 50, true);
    }

    public enum StrokeAlignment
    {
        Center,
        Inside,
        Outside
    }

    public enum StrokeJoin
    {
        Miter,
        Round,
        Bevel
    }

    /// <summary>How outlines are drawn.</summary>
    public sealed class Pen : EngineObject
    {
        public IExpressionProperty<Brush?> Brush { get; } = new Property<Brush?>(nameof(Brush), null);

        public IExpressionProperty<float> Thickness { get; } = new Property<float>(nameof(Thickness), 1, true);

        public IExpressionProperty<StrokeAlignment> StrokeAlignment { get; } = new Property<StrokeAlignment>(nameof(StrokeAlignment), Media.StrokeAlignment.Center);

        public IExpressionProperty<StrokeJoin> StrokeJoin { get; } = new Property<StrokeJoin>(nameof(StrokeJoin), Media.StrokeJoin.Miter);
    }

    /// <summary>A path shape.</summary>
    public abstract class Geometry : EngineObject;

    public sealed class EllipseGeometry : Geometry
    {
        public IExpressionProperty<float> Width { get; } = new Property<float>(nameof(Width), 0, true);

        public IExpressionProperty<float> Height { get; } = new Property<float>(nameof(Height), 0, true);
    }
}

namespace Beutl.Graphics.Shapes
{
    /// <summary>A rectangle from the drawable's origin, filled with <see cref="Fill"/>.</summary>
    public sealed class RectShape : Drawable
    {
        public IExpressionProperty<float> Width { get; } = new Property<float>(nameof(Width), 0, true);

        public IExpressionProperty<float> Height { get; } = new Property<float>(nameof(Height), 0, true);

        public IExpressionProperty<Brush?> Fill { get; } = new Property<Brush?>(nameof(Fill), null);
    }
}

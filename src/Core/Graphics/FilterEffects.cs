/*
 * Declares the built-in filter effects as FilterEffect subclasses, plus the small value types some
 * of them hold. Each effect's settings are Property<T> instances exposed as
 * IExpressionProperty<T>. PropertyEvaluation.Evaluate reads a setting as the expression's result
 * at the context's time when an expression is set, and as the stored value otherwise. Writing
 * Value records an undoable operation unless the new value equals the old one. For that reason,
 * value-typed settings such as CurveMap and MeshWarpGrid are replaced with new instances rather
 * than changed in place. Settings that hold model objects are built without the animatable flag;
 * numeric, colour and point settings pass true.
 */
using Beutl.Collections;
using Beutl.Engine;
using Beutl.Graphics.Transformation;
using Beutl.Media;

namespace Beutl.Graphics.Effects;

// The built-in filter effects with the settings the editor's services set. Drawing them is the
// renderer's work; the stand-in renderer (see README) leaves them out.

/// <summary>The order in which the parts of a split drawable are animated.</summary>
public enum DelayAnimationOrder
{
    /// <summary>
    /// Forward is member zero, so a property of this enum built from default, as
    /// RangeAnimatorEffect.Order is, starts as Forward.
    /// </summary>
    Forward,
    Backward,
    Random
}

/// <summary>
/// X is the input level and Y the output level, both in the 0 to 1 range that CurveMap states;
/// nothing here clamps them.
/// </summary>
public readonly record struct CurveControlPoint(float X, float Y);

/// <summary>A tone curve through control points from input to output, both 0 to 1.</summary>
public sealed record CurveMap(IReadOnlyList<CurveControlPoint> Points)
{
    /// <summary>
    /// The two end points map 0 to 0 and 1 to 1, so output equals input along the straight line
    /// between them; Curves uses this one shared instance as its default value.
    /// </summary>
    public static CurveMap Identity { get; } = new([new(0, 0), new(1, 1)]);
}

/// <summary>A 5x5 grid of relative points that a mesh warp moves the picture's parts to.</summary>
public sealed record MeshWarpGrid(IReadOnlyList<Point> Points)
{
    /// <summary>
    /// Points per side; the grid holds Size * Size = 25 points, stored row by row.
    /// </summary>
    private const int Size = 5;

    /// <summary>
    /// Spreads the points evenly over the unit square: for index i, x = (i % 5) / 4 and y = (i / 5,
    /// in integer division) / 4. For i = 7, x = 2 / 4 = 0.5 and y = 1 / 4 = 0.25, the third point
    /// of the second row; i = 24 gives (1, 1).
    /// </summary>
    public static MeshWarpGrid Default { get; } = new([.. Enumerable.Range(0, Size * Size).Select(i => new Point(i % Size / (Size - 1f), i / Size / (Size - 1f)))]);

    /// <summary>A copy with the point in <paramref name="column"/> and <paramref name="row"/> moved to <paramref name="point"/>.</summary>
    public MeshWarpGrid WithPoint(int column, int row, Point point)
    {
        // Copies the points so the grid held by a property stays unchanged. The new record
        // compares unequal to the old one through its new array, so assigning it to a property's
        // Value records an undoable change.
        Point[] points = [.. Points];
        // Row-major index: column 3, row 2 gives 2 * 5 + 3 = 13. The copy has as many points as
        // Points, so an index past its end throws IndexOutOfRangeException; callers keep column
        // and row within 0 to 4.
        points[row * Size + column] = point;
        return new MeshWarpGrid(points);
    }
}

/// <summary>Moves the map of a displacement effect.</summary>
public abstract class DisplacementMapTransform : EngineObject;

/// <summary>
/// Shifts the displacement map by X and Y, both animatable and starting at 0.
/// </summary>
public sealed class DisplacementMapTranslateTransform : DisplacementMapTransform
{
    public IExpressionProperty<float> X { get; } = new Property<float>(nameof(X), 0, true);

    public IExpressionProperty<float> Y { get; } = new Property<float>(nameof(Y), 0, true);
}


public sealed class Blur : FilterEffect
{
    /// <summary>
    /// Both sigma components start at 0, from default(Size).
    /// </summary>
    public IExpressionProperty<Size> Sigma { get; } = new Property<Size>(nameof(Sigma), default, true);
}


public sealed class Sharpen : FilterEffect
{
    public IExpressionProperty<float> Radius { get; } = new Property<float>(nameof(Radius), 0, true);

    public IExpressionProperty<float> Amount { get; } = new Property<float>(nameof(Amount), 0, true);
}


public sealed class RadialBlur : FilterEffect
{
    public IExpressionProperty<float> Amount { get; } = new Property<float>(nameof(Amount), 0, true);
}


public sealed class MotionBlur : FilterEffect
{
    public IExpressionProperty<float> ShutterAngle { get; } = new Property<float>(nameof(ShutterAngle), 0, true);

    /// <summary>
    /// An int setting that starts at 8, unlike the zero defaults of most float settings here.
    /// </summary>
    public IExpressionProperty<int> Samples { get; } = new Property<int>(nameof(Samples), 8, true);
}


public sealed class Echo : FilterEffect
{
    public IExpressionProperty<float> Interval { get; } = new Property<float>(nameof(Interval), 0, true);

    /// <summary>
    /// Count starts at 1, not 0, unlike the float settings beside it.
    /// </summary>
    public IExpressionProperty<int> Count { get; } = new Property<int>(nameof(Count), 1, true);

    public IExpressionProperty<float> Decay { get; } = new Property<float>(nameof(Decay), 0, true);
}


public sealed class SteppedMotion : FilterEffect
{
    public IExpressionProperty<float> FrameRate { get; } = new Property<float>(nameof(FrameRate), 0, true);
}


public sealed class Bokeh : FilterEffect
{
    public IExpressionProperty<float> Highlight { get; } = new Property<float>(nameof(Highlight), 0, true);

    public IExpressionProperty<float> Radius { get; } = new Property<float>(nameof(Radius), 0, true);
}


public sealed class Bloom : FilterEffect
{
    public IExpressionProperty<float> Radius { get; } = new Property<float>(nameof(Radius), 0, true);

    public IExpressionProperty<float> Threshold { get; } = new Property<float>(nameof(Threshold), 0, true);

    public IExpressionProperty<float> Intensity { get; } = new Property<float>(nameof(Intensity), 0, true);
}


public sealed class LightRays : FilterEffect
{
    public IExpressionProperty<float> Intensity { get; } = new Property<float>(nameof(Intensity), 0, true);

    public IExpressionProperty<float> Length { get; } = new Property<float>(nameof(Length), 0, true);
}


public sealed class DropShadow : FilterEffect
{
    public IExpressionProperty<Color> Color { get; } = new Property<Color>(nameof(Color), default, true);

    public IExpressionProperty<Point> Position { get; } = new Property<Point>(nameof(Position), default, true);

    public IExpressionProperty<Size> Sigma { get; } = new Property<Size>(nameof(Sigma), default, true);
}


public sealed class InnerShadow : FilterEffect
{
    public IExpressionProperty<Color> Color { get; } = new Property<Color>(nameof(Color), default, true);

    public IExpressionProperty<Point> Position { get; } = new Property<Point>(nameof(Position), default, true);

    public IExpressionProperty<Size> Sigma { get; } = new Property<Size>(nameof(Sigma), default, true);
}


public sealed class FlatShadow : FilterEffect
{
    public IExpressionProperty<float> Angle { get; } = new Property<float>(nameof(Angle), 0, true);

    public IExpressionProperty<float> Length { get; } = new Property<float>(nameof(Length), 0, true);

    /// <summary>
    /// Brush holds a model object, so it is built without the animatable flag. When the property
    /// has an owner, setting it releases the old brush and adopts the new one as the owner's child.
    /// </summary>
    public IExpressionProperty<Brush?> Brush { get; } = new Property<Brush?>(nameof(Brush), null);
}


public sealed class StrokeEffect : FilterEffect
{
    public IExpressionProperty<Pen?> Pen { get; } = new Property<Pen?>(nameof(Pen), null);
}


public sealed class RangeAnimatorEffect : FilterEffect
{
    /// <summary>
    /// Built from default, so the order starts as Forward.
    /// </summary>
    public IExpressionProperty<DelayAnimationOrder> Order { get; } = new Property<DelayAnimationOrder>(nameof(Order), default, true);

    public IExpressionProperty<float> RangeStart { get; } = new Property<float>(nameof(RangeStart), 0, true);

    /// <summary>
    /// The range starts as 0 to 100, and Scale also starts at 100, beside zero offset, rotation and
    /// colour amount.
    /// </summary>
    public IExpressionProperty<float> RangeEnd { get; } = new Property<float>(nameof(RangeEnd), 100, true);

    public IExpressionProperty<float> RangeOffset { get; } = new Property<float>(nameof(RangeOffset), 0, true);

    public IExpressionProperty<Point> Position { get; } = new Property<Point>(nameof(Position), default, true);

    public IExpressionProperty<float> Scale { get; } = new Property<float>(nameof(Scale), 100, true);

    public IExpressionProperty<float> Rotation { get; } = new Property<float>(nameof(Rotation), 0, true);

    public IExpressionProperty<Color> Color { get; } = new Property<Color>(nameof(Color), default, true);

    public IExpressionProperty<float> ColorAmount { get; } = new Property<float>(nameof(ColorAmount), 0, true);
}


/// <summary>
/// Declares no settings of its own; ShakeEffect below likewise has none.
/// </summary>
public sealed class PartsSplitEffect : FilterEffect;


public sealed class Clipping : FilterEffect
{
    public IExpressionProperty<float> Left { get; } = new Property<float>(nameof(Left), 0, true);

    public IExpressionProperty<float> Top { get; } = new Property<float>(nameof(Top), 0, true);

    public IExpressionProperty<float> Right { get; } = new Property<float>(nameof(Right), 0, true);

    public IExpressionProperty<float> Bottom { get; } = new Property<float>(nameof(Bottom), 0, true);
}


public sealed class DiagonalClipping : FilterEffect
{
    public IExpressionProperty<float> Width { get; } = new Property<float>(nameof(Width), 0, true);
}


public sealed class Dilate : FilterEffect
{
    public IExpressionProperty<float> RadiusX { get; } = new Property<float>(nameof(RadiusX), 0, true);

    public IExpressionProperty<float> RadiusY { get; } = new Property<float>(nameof(RadiusY), 0, true);
}


public sealed class Erode : FilterEffect
{
    public IExpressionProperty<float> RadiusX { get; } = new Property<float>(nameof(RadiusX), 0, true);

    public IExpressionProperty<float> RadiusY { get; } = new Property<float>(nameof(RadiusY), 0, true);
}


public sealed class SplitEffect : FilterEffect
{
    /// <summary>
    /// Starts at 2 divisions; only the horizontal division count is a setting here, while both
    /// spacings are.
    /// </summary>
    public IExpressionProperty<int> HorizontalDivisions { get; } = new Property<int>(nameof(HorizontalDivisions), 2, true);

    public IExpressionProperty<float> HorizontalSpacing { get; } = new Property<float>(nameof(HorizontalSpacing), 0, true);

    public IExpressionProperty<float> VerticalSpacing { get; } = new Property<float>(nameof(VerticalSpacing), 0, true);
}


public sealed class RepeatEffect : FilterEffect
{
    public IExpressionProperty<Size> Spacing { get; } = new Property<Size>(nameof(Spacing), default, true);
}


public sealed class TransformEffect : FilterEffect
{
    public IExpressionProperty<Transform?> Transform { get; } = new Property<Transform?>(nameof(Transform), null);
}


public sealed class ShakeEffect : FilterEffect;


public sealed class MosaicEffect : FilterEffect
{
    public IExpressionProperty<Size> TileSize { get; } = new Property<Size>(nameof(TileSize), default, true);
}


public sealed class HueRotate : FilterEffect
{
    public IExpressionProperty<float> Angle { get; } = new Property<float>(nameof(Angle), 0, true);
}


public sealed class Saturate : FilterEffect
{
    /// <summary>
    /// Saturate, Brightness, OpacityEffect and Gamma start at 100, while Invert below starts at 0.
    /// </summary>
    public IExpressionProperty<float> Amount { get; } = new Property<float>(nameof(Amount), 100, true);
}


public sealed class Brightness : FilterEffect
{
    public IExpressionProperty<float> Amount { get; } = new Property<float>(nameof(Amount), 100, true);
}


public sealed class OpacityEffect : FilterEffect
{
    public IExpressionProperty<float> Opacity { get; } = new Property<float>(nameof(Opacity), 100, true);
}


public sealed class Gamma : FilterEffect
{
    public IExpressionProperty<float> Amount { get; } = new Property<float>(nameof(Amount), 100, true);
}


public sealed class Invert : FilterEffect
{
    public IExpressionProperty<float> Amount { get; } = new Property<float>(nameof(Amount), 0, true);
}


public sealed class Negaposi : FilterEffect
{
    /// <summary>
    /// Byte settings: through the untyped IProperty.Value setter the value must be a boxed byte,
    /// since a boxed int fails the unboxing cast to T with InvalidCastException.
    /// </summary>
    public IExpressionProperty<byte> Red { get; } = new Property<byte>(nameof(Red), 0, true);

    public IExpressionProperty<byte> Green { get; } = new Property<byte>(nameof(Green), 0, true);

    public IExpressionProperty<byte> Blue { get; } = new Property<byte>(nameof(Blue), 0, true);

    public IExpressionProperty<float> Strength { get; } = new Property<float>(nameof(Strength), 0, true);
}


public sealed class Threshold : FilterEffect
{
    public IExpressionProperty<float> Value { get; } = new Property<float>(nameof(Value), 0, true);
}


public sealed class HighContrast : FilterEffect
{
    public IExpressionProperty<float> Contrast { get; } = new Property<float>(nameof(Contrast), 0, true);
}


public sealed class Lighting : FilterEffect
{
    /// <summary>
    /// Multiply starts as Colors.White, FromRgb(255, 255, 255), and Add as Colors.Black, FromRgb(0,
    /// 0, 0), rather than default(Color) as the other colour settings in this file do.
    /// </summary>
    public IExpressionProperty<Color> Multiply { get; } = new Property<Color>(nameof(Multiply), Colors.White, true);

    public IExpressionProperty<Color> Add { get; } = new Property<Color>(nameof(Add), Colors.Black, true);
}


public sealed class ColorGrading : FilterEffect
{
    public IExpressionProperty<float> Temperature { get; } = new Property<float>(nameof(Temperature), 0, true);

    public IExpressionProperty<float> Contrast { get; } = new Property<float>(nameof(Contrast), 0, true);

    public IExpressionProperty<float> Saturation { get; } = new Property<float>(nameof(Saturation), 0, true);
}


public sealed class Curves : FilterEffect
{
    /// <summary>
    /// Starts as the shared CurveMap.Identity. An edit assigns a new CurveMap, which compares
    /// unequal by its new point list and so is recorded in the history.
    /// </summary>
    public IExpressionProperty<CurveMap> MasterCurve { get; } = new Property<CurveMap>(nameof(MasterCurve), CurveMap.Identity, true);
}


public sealed class FilmGrain : FilterEffect
{
    public IExpressionProperty<float> Size { get; } = new Property<float>(nameof(Size), 0, true);

    public IExpressionProperty<float> Amount { get; } = new Property<float>(nameof(Amount), 0, true);
}


public sealed class Vignette : FilterEffect
{
    public IExpressionProperty<float> Amount { get; } = new Property<float>(nameof(Amount), 0, true);
}


public sealed class ColorShift : FilterEffect
{
    /// <summary>
    /// Offsets in whole pixels through PixelPoint, for the red and blue channels only.
    /// </summary>
    public IExpressionProperty<PixelPoint> RedOffset { get; } = new Property<PixelPoint>(nameof(RedOffset), default, true);

    public IExpressionProperty<PixelPoint> BlueOffset { get; } = new Property<PixelPoint>(nameof(BlueOffset), default, true);
}


public sealed class LensChromaticAberration : FilterEffect
{
    public IExpressionProperty<float> Amount { get; } = new Property<float>(nameof(Amount), 0, true);
}


public sealed class BlendEffect : FilterEffect
{
    public IExpressionProperty<BlendMode> BlendMode { get; } = new Property<BlendMode>(nameof(BlendMode), default, true);

    public IExpressionProperty<Brush?> Brush { get; } = new Property<Brush?>(nameof(Brush), null);
}


public sealed class ChromaKey : FilterEffect
{
    public IExpressionProperty<Color> Color { get; } = new Property<Color>(nameof(Color), default, true);

    public IExpressionProperty<float> HueRange { get; } = new Property<float>(nameof(HueRange), 0, true);

    public IExpressionProperty<float> SaturationRange { get; } = new Property<float>(nameof(SaturationRange), 0, true);
}


public sealed class ColorKey : FilterEffect
{
    public IExpressionProperty<Color> Color { get; } = new Property<Color>(nameof(Color), default, true);

    public IExpressionProperty<float> Range { get; } = new Property<float>(nameof(Range), 0, true);
}


public sealed class LumaKey : FilterEffect
{
    public IExpressionProperty<float> Lower { get; } = new Property<float>(nameof(Lower), 0, true);

    public IExpressionProperty<float> Softness { get; } = new Property<float>(nameof(Softness), 0, true);
}


public sealed class WaveRefraction : FilterEffect
{
    public IExpressionProperty<float> Amount { get; } = new Property<float>(nameof(Amount), 0, true);

    public IExpressionProperty<float> Wavelength { get; } = new Property<float>(nameof(Wavelength), 0, true);

    public IExpressionProperty<float> Phase { get; } = new Property<float>(nameof(Phase), 0, true);
}


public sealed class PolarCoordinates : FilterEffect
{
    public IExpressionProperty<float> Amount { get; } = new Property<float>(nameof(Amount), 0, true);
}


public sealed class PixelSortEffect : FilterEffect
{
    public IExpressionProperty<float> ThresholdMin { get; } = new Property<float>(nameof(ThresholdMin), 0, true);

    public IExpressionProperty<float> ThresholdMax { get; } = new Property<float>(nameof(ThresholdMax), 0, true);
}


public sealed class DisplacementMapEffect : FilterEffect
{
    public IExpressionProperty<Brush?> DisplacementMap { get; } = new Property<Brush?>(nameof(DisplacementMap), null);

    /// <summary>
    /// Both settings hold model objects and are not animatable; Transform takes a
    /// DisplacementMapTransform such as the translate form declared above.
    /// </summary>
    public IExpressionProperty<DisplacementMapTransform?> Transform { get; } = new Property<DisplacementMapTransform?>(nameof(Transform), null);
}


public sealed class MeshWarp : FilterEffect
{
    /// <summary>
    /// Starts as the evenly spaced MeshWarpGrid.Default; moving one point goes through WithPoint
    /// and a new assignment to Value.
    /// </summary>
    public IExpressionProperty<MeshWarpGrid> Mesh { get; } = new Property<MeshWarpGrid>(nameof(Mesh), MeshWarpGrid.Default, true);
}


public sealed class CornerPin : FilterEffect
{
    /// <summary>
    /// The four defaults put the pins at the box's corners in relative units: (0, 0), (1, 0), (0,
    /// 1) and (1, 1).
    /// </summary>
    public IExpressionProperty<RelativePoint> TopLeft { get; } = new Property<RelativePoint>(nameof(TopLeft), RelativePoint.TopLeft, true);

    public IExpressionProperty<RelativePoint> TopRight { get; } = new Property<RelativePoint>(nameof(TopRight), new RelativePoint(1, 0, RelativeUnit.Relative), true);

    public IExpressionProperty<RelativePoint> BottomLeft { get; } = new Property<RelativePoint>(nameof(BottomLeft), new RelativePoint(0, 1, RelativeUnit.Relative), true);

    public IExpressionProperty<RelativePoint> BottomRight { get; } = new Property<RelativePoint>(nameof(BottomRight), RelativePoint.BottomRight, true);
}


public sealed class PathFollowEffect : FilterEffect
{
    /// <summary>
    /// Geometry is a model object and is not animatable, while Progress along it is.
    /// </summary>
    public IExpressionProperty<Geometry?> Geometry { get; } = new Property<Geometry?>(nameof(Geometry), null);

    public IExpressionProperty<float> Progress { get; } = new Property<float>(nameof(Progress), 0, true);
}


public sealed class EdgeDetection : FilterEffect
{
    public IExpressionProperty<float> Thickness { get; } = new Property<float>(nameof(Thickness), 0, true);
}

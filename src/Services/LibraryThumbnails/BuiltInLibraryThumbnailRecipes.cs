/*
 * Builds animated preview recipes for the built-in effects. Each recipe is registered with
 * LibraryThumbnailRecipes, optionally with a sample picture, and gets the effect instance plus a
 * LibraryThumbnailContext. Inside a recipe, fixed settings are assigned directly, and moving
 * settings are handed to context.Animate as functions of progress p. Most functions run p through
 * the shared Wave helper, and lengths go through context.Scale. Some recipes also change the
 * context's Subject, such as its transform or its filter chain, so the effect has motion or a
 * companion effect to work on.
 */
using Beutl.Graphics;
using Beutl.Graphics.Effects;
using Beutl.Graphics.Transformation;
using Beutl.Media;

namespace Beutl.Editor.Services.LibraryThumbnails;

/// <summary>
/// Groups the registrations by effect family, and holds small helpers the recipe lambdas share: a
/// curve wrapper, a subject sweep, equal-axis sizes and colour interpolation.
/// </summary>
internal static class BuiltInLibraryThumbnailRecipes
{
    /// <summary>
    /// Key colour used only by the ChromaKey recipe. It is kept as one field so the recipe's Color
    /// setting and this value cannot drift apart.
    /// </summary>
    private static readonly Color ScreenKey = Color.FromRgb(0, 177, 92);

    /// <summary>
    /// Fills the recipe registry by running the six family groups in turn. Each group calls
    /// LibraryThumbnailRecipes.Register once per effect type.
    /// </summary>
    public static void Register()
    {
        RegisterBlurs();
        RegisterShadows();
        RegisterShapes();
        RegisterColors();
        RegisterKeys();
        RegisterDistortions();
    }

    private static void RegisterBlurs()
    {
        // Recipes that pass no sample leave the choice of picture to LibraryThumbnailRecipes.
        // Sigma is a Size, so Square gives both axes the same blur.
        LibraryThumbnailRecipes.Register<Blur>((effect, context) =>
        {
            context.Animate(effect.Sigma, p => Square(context.Scale(36) * Wave(p)));
        });
        LibraryThumbnailRecipes.Register<Sharpen>((effect, context) =>
        {
            effect.Radius.Value = context.Scale(24);
            context.Animate(effect.Amount, p => 250 * Wave(p));
        });
        LibraryThumbnailRecipes.Register<RadialBlur>((effect, context) =>
        {
            context.Animate(effect.Amount, p => 40 * Wave(p));
        });
        // MotionBlur, Echo and SteppedMotion keep their settings fixed and get all their movement
        // from SweepSubject. These previews therefore depend on the Object sample having a Subject
        // to move.
        LibraryThumbnailRecipes.Register<MotionBlur>(LibraryThumbnailSample.Object, (effect, context) =>
        {
            effect.ShutterAngle.Value = 360;
            effect.Samples.Value = 24;
            SweepSubject(context, 480);
        });
        LibraryThumbnailRecipes.Register<Echo>(LibraryThumbnailSample.Object, (effect, context) =>
        {
            effect.Interval.Value = -0.15f;
            effect.Count.Value = 4;
            effect.Decay.Value = 75;
            SweepSubject(context, 420);
        });
        LibraryThumbnailRecipes.Register<SteppedMotion>(LibraryThumbnailSample.Object, (effect, context) =>
        {
            effect.FrameRate.Value = 4;
            SweepSubject(context, 420);
        });
        // Bokeh and Bloom use the NightLights sample. Bloom fixes its radius and threshold, so
        // only Intensity changes, from 0 up to 4 times the Wave value.
        LibraryThumbnailRecipes.Register<Bokeh>(LibraryThumbnailSample.NightLights, (effect, context) =>
        {
            effect.Highlight.Value = 1;
            context.Animate(effect.Radius, p => context.Scale(32) * Wave(p));
        });
        LibraryThumbnailRecipes.Register<Bloom>(LibraryThumbnailSample.NightLights, (effect, context) =>
        {
            effect.Radius.Value = context.Scale(96);
            effect.Threshold.Value = 0.3f;
            context.Animate(effect.Intensity, p => 4 * Wave(p));
        });
        LibraryThumbnailRecipes.Register<LightRays>(LibraryThumbnailSample.Text, (effect, context) =>
        {
            effect.Intensity.Value = 1.5f;
            context.Animate(effect.Length, p => 90 * Wave(p));
        });
    }

    private static void RegisterShadows()
    {
        LibraryThumbnailRecipes.Register<DropShadow>(LibraryThumbnailSample.Object, (effect, context) =>
        {
            effect.Color.Value = Color.FromArgb(208, 0, 0, 0);
            // X and Y use the same expression, so the shadow slides along a diagonal, not one
            // axis.
            context.Animate(effect.Position, p => new Point(context.Scale(48) * Wave(p), context.Scale(48) * Wave(p)));
            context.Animate(effect.Sigma, p => Square(context.Scale(28) * Wave(p)));
        });
        LibraryThumbnailRecipes.Register<InnerShadow>(LibraryThumbnailSample.Text, (effect, context) =>
        {
            effect.Color.Value = Color.FromArgb(224, 0, 0, 0);
            // Blur stays fixed here so that only the offset moves. Square makes it equal on both
            // axes.
            effect.Sigma.Value = Square(context.Scale(18));
            context.Animate(effect.Position, p => new Point(context.Scale(40) * Wave(p), context.Scale(40) * Wave(p)));
        });
        LibraryThumbnailRecipes.Register<FlatShadow>(LibraryThumbnailSample.Text, (effect, context) =>
        {
            effect.Angle.Value = 45;
            effect.Brush.Value = new SolidColorBrush(Color.FromRgb(11, 18, 32));
            context.Animate(effect.Length, p => context.Scale(180) * Wave(p));
        });
        LibraryThumbnailRecipes.Register<StrokeEffect>(LibraryThumbnailSample.Text, (effect, context) =>
        {
            // The pen is a separate object, so its Thickness is animated before the pen is
            // assigned to the effect. Thickness is Scale(4 + 24 * Wave): 4 when Wave is 0, 28 when
            // it is 1, before scaling.
            var pen = new Pen
            {
                Brush = { Value = new SolidColorBrush(Colors.White) },
                StrokeAlignment = { Value = StrokeAlignment.Outside },
                StrokeJoin = { Value = StrokeJoin.Round }
            };
            context.Animate(pen.Thickness, p => context.Scale(4 + 24 * Wave(p)));
            effect.Pen.Value = pen;
        });
    }

    private static void RegisterShapes()
    {
        LibraryThumbnailRecipes.Register<RangeAnimatorEffect>(LibraryThumbnailSample.Text, (effect, context) =>
        {
            // When a Subject exists, its FilterEffect is replaced by a group in which
            // PartsSplitEffect comes before this effect. Without a Subject, no group is built, but
            // the settings below are still applied to the effect.
            if (context.Subject is { } drawable)
            {
                var group = new FilterEffectGroup();
                drawable.FilterEffect.Value = group;
                group.Children.Add(new PartsSplitEffect());
                group.Children.Add(effect);
            }

            effect.Order.Value = DelayAnimationOrder.Random;
            effect.RangeStart.Value = 20;
            effect.RangeEnd.Value = 65;
            effect.Position.Value = new Point(0, -context.Scale(96));
            effect.Scale.Value = 110;
            effect.Rotation.Value = -12;
            effect.Color.Value = Color.FromRgb(252, 178, 76);
            effect.ColorAmount.Value = 70;
            // The offset is -70 when Wave is 0 and reaches 0 when Wave is 1, so the range moves in
            // as the wave rises.
            context.Animate(effect.RangeOffset, p => -70 * (1 - Wave(p)));
        });
        LibraryThumbnailRecipes.Register<Clipping>((effect, context) =>
        {
            // All four edges use the same Wave value, so the crop closes in evenly. Horizontal
            // edges get twice the depth of vertical ones (300 against 150).
            context.Animate(effect.Left, p => context.Scale(300) * Wave(p));
            context.Animate(effect.Right, p => context.Scale(300) * Wave(p));
            context.Animate(effect.Top, p => context.Scale(150) * Wave(p));
            context.Animate(effect.Bottom, p => context.Scale(150) * Wave(p));
        });
        LibraryThumbnailRecipes.Register<DiagonalClipping>((effect, context) =>
        {
            // Scale is applied after mixing: Wave 0 gives Scale(2400), and Wave 1 gives
            // Scale(400). The width therefore narrows as the wave rises.
            context.Animate(effect.Width, p => context.Scale(2400 - 2000 * Wave(p)));
        });
        // Dilate and Erode share AnimateRadius, so both preview the same growth on both axes.
        LibraryThumbnailRecipes.Register<Dilate>(LibraryThumbnailSample.Text, (effect, context) => AnimateRadius(effect.RadiusX, effect.RadiusY, context));
        LibraryThumbnailRecipes.Register<Erode>(LibraryThumbnailSample.Text, (effect, context) => AnimateRadius(effect.RadiusX, effect.RadiusY, context));
        LibraryThumbnailRecipes.Register<SplitEffect>((effect, context) =>
        {
            // Only the horizontal division count is set. The spacing in both directions grows
            // together, from 0 up to Scale(80).
            effect.HorizontalDivisions.Value = 3;
            context.Animate(effect.HorizontalSpacing, p => context.Scale(80) * Wave(p));
            context.Animate(effect.VerticalSpacing, p => context.Scale(80) * Wave(p));
        });
        LibraryThumbnailRecipes.Register<RepeatEffect>(LibraryThumbnailSample.Object, (effect, context) =>
        {
            context.Animate(effect.Spacing, p => Square(context.Scale(120) * Wave(p)));
        });
        LibraryThumbnailRecipes.Register<TransformEffect>(LibraryThumbnailSample.Object, (effect, context) =>
        {
            // A new RotationTransform is animated up to 30 times the Wave value, then assigned as
            // the effect's transform.
            var rotation = new RotationTransform();
            context.Animate(rotation.Rotation, p => 30 * Wave(p));
            effect.Transform.Value = rotation;
        });
        // Registers the Object sample and leaves every setting of the effect as it is.
        LibraryThumbnailRecipes.Register<ShakeEffect>(LibraryThumbnailSample.Object, (_, _) => { });
        LibraryThumbnailRecipes.Register<MosaicEffect>((effect, context) =>
        {
            // Tile size runs from Scale(8) to Scale(80) as Wave goes from 0 to 1, and Square keeps
            // tiles square.
            context.Animate(effect.TileSize, p => Square(context.Scale(8 + (72 * Wave(p)))));
        });
    }

    private static void RegisterColors()
    {
        // Unlike the Wave-based recipes, the hue angle grows linearly, 360 degrees per unit of
        // progress.
        LibraryThumbnailRecipes.Register<HueRotate>(LibraryThumbnailSample.Shapes, (effect, context) => context.Animate(effect.Angle, p => 360 * p));
        // The colour adjustments below all start from a neutral value when Wave is 0. Saturate
        // runs from 100 down to 0, Brightness from 100 up to 220, Opacity from 100 down to 20, and
        // Gamma from 100 up to 250.
        LibraryThumbnailRecipes.Register<Saturate>((effect, context) => context.Animate(effect.Amount, p => 100 - (100 * Wave(p))));
        LibraryThumbnailRecipes.Register<Brightness>((effect, context) => context.Animate(effect.Amount, p => 100 + (120 * Wave(p))));
        LibraryThumbnailRecipes.Register<OpacityEffect>((effect, context) => context.Animate(effect.Opacity, p => 100 - (80 * Wave(p))));
        LibraryThumbnailRecipes.Register<Gamma>((effect, context) => context.Animate(effect.Amount, p => 100 + (150 * Wave(p))));
        LibraryThumbnailRecipes.Register<Invert>((effect, context) => context.Animate(effect.Amount, p => 100 * Wave(p)));
        LibraryThumbnailRecipes.Register<Negaposi>((effect, context) =>
        {
            // All three channels are set to 255 before Strength is animated.
            effect.Red.Value = 255;
            effect.Green.Value = 255;
            effect.Blue.Value = 255;
            context.Animate(effect.Strength, p => 100 * Wave(p));
        });
        // Threshold moves only within 10 to 25, not across its whole range.
        LibraryThumbnailRecipes.Register<Threshold>((effect, context) => context.Animate(effect.Value, p => 10 + (15 * Wave(p))));
        LibraryThumbnailRecipes.Register<HighContrast>((effect, context) => context.Animate(effect.Contrast, p => 90 * Wave(p)));
        LibraryThumbnailRecipes.Register<Lighting>((effect, context) =>
        {
            // Both colours are interpolated with Mix. For example, when Wave is 0.5, Multiply
            // becomes (255, 212, 184), because 211.5 and 183.5 round to even.
            context.Animate(effect.Multiply, p => Mix(Colors.White, Color.FromRgb(255, 168, 112), Wave(p)));
            context.Animate(effect.Add, p => Mix(Colors.Black, Color.FromRgb(48, 16, 0), Wave(p)));
        });
        LibraryThumbnailRecipes.Register<ColorGrading>((effect, context) =>
        {
            context.Animate(effect.Temperature, p => 70 * Wave(p));
            context.Animate(effect.Contrast, p => 30 * Wave(p));
            context.Animate(effect.Saturation, p => 25 * Wave(p));
        });
        LibraryThumbnailRecipes.Register<Curves>((effect, context) =>
        {
            context.Animate(effect.MasterCurve, p =>
            {
                // The two inner control points move apart by up to 0.18 while the end points stay
                // fixed. At full Wave, 0.25 maps to 0.07 and 0.75 maps to 0.93.
                var amount = 0.18f * Wave(p);
                return new CurveMap(
                [
                    new CurveControlPoint(0, 0),
                    new CurveControlPoint(0.25f, 0.25f - amount),
                    new CurveControlPoint(0.75f, 0.75f + amount),
                    new CurveControlPoint(1, 1)
                ]);
            });
        });
        LibraryThumbnailRecipes.Register<FilmGrain>((effect, context) =>
        {
            effect.Size.Value = context.Scale(8);
            context.Animate(effect.Amount, p => 70 * Wave(p));
        });
        LibraryThumbnailRecipes.Register<Vignette>((effect, context) => context.Animate(effect.Amount, p => 100 * Wave(p)));
        LibraryThumbnailRecipes.Register<ColorShift>(LibraryThumbnailSample.Shapes, (effect, context) =>
        {
            // Offsets are rounded to whole pixels, since PixelPoint holds ints. Red and blue move
            // by the same amount in opposite directions.
            context.Animate(effect.RedOffset, p => new PixelPoint((int)MathF.Round(context.Scale(36) * Wave(p)), 0));
            context.Animate(effect.BlueOffset, p => new PixelPoint(-(int)MathF.Round(context.Scale(36) * Wave(p)), 0));
        });
        LibraryThumbnailRecipes.Register<LensChromaticAberration>(LibraryThumbnailSample.Shapes, (effect, context) => context.Animate(effect.Amount, p => 10 * Wave(p)));
        LibraryThumbnailRecipes.Register<BlendEffect>((effect, context) =>
        {
            // The gradient runs from the top-left to the bottom-right corner. Its Opacity is
            // animated before the brush is assigned, so the overlay fades in from 0 up to 70.
            var brush = new LinearGradientBrush
            {
                StartPoint = { Value = RelativePoint.TopLeft },
                EndPoint = { Value = RelativePoint.BottomRight },
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(244, 63, 94), 0),
                    new GradientStop(Color.FromRgb(6, 182, 212), 1)
                }
            };
            effect.BlendMode.Value = BlendMode.SrcATop;
            context.Animate(brush.Opacity, p => 70 * Wave(p));
            effect.Brush.Value = brush;
        });
    }

    private static void RegisterKeys()
    {
        LibraryThumbnailRecipes.Register<ChromaKey>(LibraryThumbnailSample.GreenScreen, (effect, context) =>
        {
            effect.Color.Value = ScreenKey;
            // Both tolerances start at 0 when Wave is 0, so the key removes little at first and
            // more as the ranges widen.
            context.Animate(effect.HueRange, p => 40 * Wave(p));
            context.Animate(effect.SaturationRange, p => 60 * Wave(p));
        });
        LibraryThumbnailRecipes.Register<ColorKey>(LibraryThumbnailSample.Shapes, (effect, context) =>
        {
            // Yellow key colour, applied to the Shapes sample, with a range of at most 12.
            effect.Color.Value = Color.FromRgb(255, 215, 40);
            context.Animate(effect.Range, p => 12 * Wave(p));
        });
        LibraryThumbnailRecipes.Register<LumaKey>(LibraryThumbnailSample.NightLights, (effect, context) =>
        {
            // Softness is fixed, so only the Lower bound moves, from 0 up to 40.
            effect.Softness.Value = 10;
            context.Animate(effect.Lower, p => 40 * Wave(p));
        });
    }

    private static void RegisterDistortions()
    {
        LibraryThumbnailRecipes.Register<WaveRefraction>(LibraryThumbnailSample.Shapes, (effect, context) =>
        {
            // Amplitude and wavelength are fixed, and the phase turns 360 degrees per unit of
            // progress, so the ripple keeps travelling instead of swinging back.
            effect.Amount.Value = context.Scale(12);
            effect.Wavelength.Value = context.Scale(180);
            context.Animate(effect.Phase, p => 360 * p);
        });
        LibraryThumbnailRecipes.Register<PolarCoordinates>(LibraryThumbnailSample.Shapes, (effect, context) => context.Animate(effect.Amount, p => 100 * Wave(p)));
        LibraryThumbnailRecipes.Register<PixelSortEffect>((effect, context) =>
        {
            // The minimum stays at 10 while the maximum runs from 20 to 95.
            effect.ThresholdMin.Value = 10;
            context.Animate(effect.ThresholdMax, p => 20 + (75 * Wave(p)));
        });
        LibraryThumbnailRecipes.Register<DisplacementMapEffect>(LibraryThumbnailSample.Shapes, (effect, context) =>
        {
            // The map is a radial gradient from opaque white to transparent. Only the map's
            // translation is animated, moving it up to Scale(160) along X.
            effect.DisplacementMap.Value = new RadialGradientBrush
            {
                Radius = { Value = 50 },
                GradientStops =
                {
                    new GradientStop(Colors.White, 0),
                    new GradientStop(Color.FromArgb(0, 255, 255, 255), 1)
                }
            };
            var transform = new DisplacementMapTranslateTransform();
            context.Animate(transform.X, p => context.Scale(160) * Wave(p));
            effect.Transform.Value = transform;
        });
        LibraryThumbnailRecipes.Register<MeshWarp>(LibraryThumbnailSample.Shapes, (effect, context) =>
        {
            // Each evaluation starts again from MeshWarpGrid.Default and moves three points with
            // the same Wave value. The edits never pile up across frames.
            context.Animate(effect.Mesh, p => MeshWarpGrid.Default
                .WithPoint(0, 2, new Point(0.5f, 0.22f * Wave(p)))
                .WithPoint(2, 2, new Point(0.5f + (0.22f * Wave(p)), 0.5f))
                .WithPoint(4, 2, new Point(0.5f, 1 - (0.22f * Wave(p)))));
        });
        LibraryThumbnailRecipes.Register<CornerPin>(LibraryThumbnailSample.Shapes, (effect, context) =>
        {
            // Only the top two corners are animated, both in relative units. The bottom corners
            // keep their values.
            context.Animate(effect.TopLeft, p => new RelativePoint(0.28f * Wave(p), 0.24f * Wave(p), RelativeUnit.Relative));
            context.Animate(effect.TopRight, p => new RelativePoint(1 - (0.16f * Wave(p)), 0.12f * Wave(p), RelativeUnit.Relative));
        });
        LibraryThumbnailRecipes.Register<PathFollowEffect>(LibraryThumbnailSample.Object, (effect, context) =>
        {
            // The path is an ellipse Scale(520) wide and Scale(240) high. Progress grows 100 per
            // unit of progress, like the linear hue and phase recipes.
            effect.Geometry.Value = new EllipseGeometry
            {
                Width = { Value = context.Scale(520) },
                Height = { Value = context.Scale(240) }
            };
            context.Animate(effect.Progress, p => 100 * p);
        });
        // Thickness is Scale(1 + 3 * Wave), so the edge lines never drop below Scale(1).
        LibraryThumbnailRecipes.Register<EdgeDetection>(LibraryThumbnailSample.Shapes, (effect, context) => context.Animate(effect.Thickness, p => context.Scale(1 + (3 * Wave(p)))));
    }

    /// <summary>
    /// Forwards to LibraryThumbnailContext.Wave, so every Wave-based recipe here follows the same
    /// curve.
    /// </summary>
    private static float Wave(float progress)
    {
        return LibraryThumbnailContext.Wave(progress);
    }

    /// <summary>
    /// Replaces the Subject's Transform with a new translation. X follows one full sine cycle per
    /// unit of progress, swinging between plus and minus Scale(width). If there is no Subject, the
    /// animation is still registered on a transform that is not attached to anything.
    /// </summary>
    private static void SweepSubject(LibraryThumbnailContext context, float width)
    {
        var transform = new TranslateTransform();
        context.Animate(transform.X, p => context.Scale(width) * MathF.Sin(p * MathF.PI * 2));
        if (context.Subject is { } drawable)
        {
            drawable.Transform.Value = transform;
        }
    }

    /// <summary>
    /// Both axes get the same expression, so the radius stays equal on X and Y, running from 0 to
    /// Scale(20).
    /// </summary>
    private static void AnimateRadius(IExpressionProperty<float> x, IExpressionProperty<float> y, LibraryThumbnailContext context)
    {
        context.Animate(x, p => context.Scale(20) * Wave(p));
        context.Animate(y, p => context.Scale(20) * Wave(p));
    }

    /// <summary>
    /// Builds a Size with equal width and height, for Size-typed settings such as sigma, spacing
    /// and tile size.
    /// </summary>
    private static Size Square(float value) => new(value, value);

    /// <summary>
    /// Interpolates each ARGB channel on its own.
    /// </summary>
    private static Color Mix(Color from, Color to, float amount)
    {
        // Byte subtraction is done as int, so b - a can be negative. The result is rounded to the
        // nearest value, with halves going to even, then clamped to 0..255. The clamp covers
        // amount values outside 0..1.
        static byte Lerp(byte a, byte b, float t) =>
            (byte)Math.Clamp(MathF.Round(a + ((b - a) * t)), 0, 255);

        return Color.FromArgb(
            Lerp(from.A, to.A, amount),
            Lerp(from.R, to.R, amount),
            Lerp(from.G, to.G, amount),
            Lerp(from.B, to.B, amount));
    }
}

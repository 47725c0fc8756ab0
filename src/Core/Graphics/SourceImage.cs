/*
 * Declares a drawable whose one expression property holds the image source to draw, and which
 * starts as null.
 */
using Beutl.Media.Source;

namespace Beutl.Graphics;

/// <summary>Draws a picture file.</summary>
public sealed class SourceImage : Drawable
{
    public IExpressionProperty<ImageSource?> Source { get; } = new Property<ImageSource?>(nameof(Source), null);
}

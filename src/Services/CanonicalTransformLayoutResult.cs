/*
 * Holds the translate, scale and rotation transforms, their group, and whether rebuilding the
 * layout changed its structure.
 */
using Beutl.Graphics;
using Beutl.Graphics.Transformation;

namespace Beutl.Editor.Services;

internal sealed record CanonicalTransformLayoutResult(
    TranslateTransform Translate,
    ScaleTransform Scale,
    RotationTransform Rotation,
    TransformGroup Group,
    bool StructureChanged)
{
    /// <summary>
    /// Stays the identity matrix unless an initializer sets it.
    /// </summary>
    internal Matrix PostMatrixOfT { get; init; } = Matrix.Identity;
}

using Beutl.Media;

namespace Beutl.Models;

/// <summary>Checks the pictures made to preview object templates.</summary>
public static class ObjectTemplatePreviewRenderer
{
    /// <summary>Whether no pixel of the BGRA or RGBA bitmap has any alpha.</summary>
    public static bool IsBlank(Bitmap bitmap)
    {
        for (int y = 0; y < bitmap.Height; y++)
        {
            foreach (Pixel.Bgra8888 pixel in bitmap.GetRow<Pixel.Bgra8888>(y))
            {
                if (pixel.A != 0) return false;
            }
        }

        return true;
    }
}

/*
 * Fixed thumbnail sheet geometry: 320×180 frames at 24 fps, laid out eight per row, and a sheet
 * that owns its bitmap.
 */
using Beutl.Media;

namespace Beutl.Editor.Services.LibraryThumbnails;

internal sealed record LibraryThumbnailLayout(int FrameCount, int StillIndex)
{
    public static readonly PixelSize FrameSize = new(320, 180);
    public static readonly Rational FrameRate = new(24, 1);
    public const int Columns = 8;

    /// <summary>
    /// Rounds up, so 17 frames need (17 + 7) / 8 = 3 rows.
    /// </summary>
    public int Rows => (FrameCount + Columns - 1) / Columns;

    /// <summary>The size of the sheet that holds every frame: all columns wide and every row high.</summary>
    public PixelSize SheetSize => new(FrameSize.Width * Columns, FrameSize.Height * Rows);

    /// <summary>The cell of frame <paramref name="index"/>, filling the rows left to right and top to bottom.</summary>
    public PixelRect GetFrameRect(int index)
        => new(index % Columns * FrameSize.Width, index / Columns * FrameSize.Height, FrameSize.Width, FrameSize.Height);
}

internal sealed record LibraryThumbnailSheet(Bitmap Bitmap, LibraryThumbnailLayout Layout) : IDisposable
{
    public void Dispose() => Bitmap.Dispose();
}

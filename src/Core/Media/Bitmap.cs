using System.Runtime.InteropServices;
using SkiaSharp;

namespace Beutl.Media;

public enum BitmapColorType
{
    Bgra8888,
    Rgba8888
}

public enum BitmapColorSpace
{
    Srgb
}

public enum BitmapAlphaType
{
    Premul,
    Unpremul
}

public static class Pixel
{
    /// <summary>A pixel as blue, green, red and alpha bytes, in that order.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Bgra8888
    {
        public byte B;
        public byte G;
        public byte R;
        public byte A;
    }
}

/// <summary>A picture in memory, held by a SkiaSharp bitmap with premultiplied alpha.</summary>
public sealed class Bitmap : IDisposable
{
    /// <summary>A transparent bitmap.</summary>
    public Bitmap(int width, int height, BitmapColorType colorType = BitmapColorType.Bgra8888)
        : this(new SKBitmap(width, height, ToSkia(colorType), SKAlphaType.Premul))
    {
        SKBitmap.Erase(SKColors.Transparent);
    }

    public Bitmap(SKBitmap bitmap) => SKBitmap = bitmap;

    public SKBitmap SKBitmap { get; }

    public int Width => SKBitmap.Width;

    public int Height => SKBitmap.Height;

    public int BytesPerPixel => SKBitmap.BytesPerPixel;

    /// <summary>Wraps a bitmap already in a fixed pixel layout; with <paramref name="owns"/> disposing this disposes it.</summary>
    public static Bitmap FromFixedLayout(SKBitmap bitmap, bool owns) => new(owns ? bitmap : bitmap.Copy());

    public BitmapColorType ColorType => SKBitmap.ColorType == SKColorType.Rgba8888 ? BitmapColorType.Rgba8888 : BitmapColorType.Bgra8888;

    /// <summary>The pixels of row <paramref name="y"/>, read and written in place.</summary>
    public Span<T> GetRow<T>(int y)
        where T : unmanaged
        => MemoryMarshal.Cast<byte, T>(SKBitmap.GetPixelSpan().Slice(y * SKBitmap.RowBytes, Width * SKBitmap.BytesPerPixel));

    /// <summary>The bytes of row <paramref name="y"/>.</summary>
    public Span<byte> GetRow(int y) => GetRow<byte>(y);

    /// <summary>A copy in <paramref name="colorType"/> and <paramref name="alphaType"/>.</summary>
    public Bitmap Convert(BitmapColorType colorType, BitmapAlphaType alphaType = BitmapAlphaType.Premul, BitmapColorSpace colorSpace = BitmapColorSpace.Srgb)
    {
        var copy = new SKBitmap(Width, Height, ToSkia(colorType), alphaType == BitmapAlphaType.Premul ? SKAlphaType.Premul : SKAlphaType.Unpremul);
        using SKPixmap pixels = SKBitmap.PeekPixels();
        if (!pixels.ReadPixels(copy.Info, copy.GetPixels(), copy.RowBytes, 0, 0))
            throw new InvalidOperationException("The bitmap could not be converted.");
        return new Bitmap(copy);
    }

    /// <summary>A copy of the pixels in <paramref name="rect"/>.</summary>
    public Bitmap ExtractSubset(PixelRect rect)
    {
        var subset = new SKBitmap();
        if (!SKBitmap.ExtractSubset(subset, new SKRectI(rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height)))
            throw new ArgumentOutOfRangeException(nameof(rect));
        using (subset) return new Bitmap(subset.Copy());
    }

    /// <summary>Draws <paramref name="source"/> into <paramref name="rect"/>, scaled to fill it.</summary>
    public void CopyFrom(Bitmap source, PixelRect rect)
    {
        using var canvas = new SKCanvas(SKBitmap);
        using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
        canvas.DrawBitmap(source.SKBitmap, new SKRect(rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height), paint);
    }

    public void Dispose() => SKBitmap.Dispose();

    private static SKColorType ToSkia(BitmapColorType colorType)
        => colorType == BitmapColorType.Rgba8888 ? SKColorType.Rgba8888 : SKColorType.Bgra8888;
}

/// <summary>A shared handle to a disposable value; disposing the handle disposes the value.</summary>
public sealed class Ref<T>(T value) : IDisposable
    where T : class, IDisposable
{
    public T Value { get; } = value;

    public static Ref<T> Create(T value) => new(value);

    public void Dispose() => Value.Dispose();
}

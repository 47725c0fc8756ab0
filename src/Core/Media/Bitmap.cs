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
    public Bitmap(int width, int height, BitmapColorType colorType = BitmapColorType.Bgra8888)
        : this(new SKBitmap(width, height, ToSkia(colorType), SKAlphaType.Premul))
    {
    }

    public Bitmap(SKBitmap bitmap) => SKBitmap = bitmap;

    public SKBitmap SKBitmap { get; }

    public int Width => SKBitmap.Width;

    public int Height => SKBitmap.Height;

    public BitmapColorType ColorType => SKBitmap.ColorType == SKColorType.Rgba8888 ? BitmapColorType.Rgba8888 : BitmapColorType.Bgra8888;

    /// <summary>The pixels of row <paramref name="y"/>, read and written in place.</summary>
    public Span<T> GetRow<T>(int y)
        where T : unmanaged
        => MemoryMarshal.Cast<byte, T>(SKBitmap.GetPixelSpan().Slice(y * SKBitmap.RowBytes, Width * SKBitmap.BytesPerPixel));

    /// <summary>A copy in <paramref name="colorType"/>.</summary>
    public Bitmap Convert(BitmapColorType colorType, BitmapColorSpace colorSpace = BitmapColorSpace.Srgb)
    {
        var copy = new SKBitmap(Width, Height, ToSkia(colorType), SKAlphaType.Premul);
        using (var canvas = new SKCanvas(copy)) canvas.DrawBitmap(SKBitmap, 0, 0);
        return new Bitmap(copy);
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

namespace Beutl.Media;

/// <summary>A fraction such as a frame rate (30000/1001).</summary>
public readonly record struct Rational(long Numerator, long Denominator)
{
    public double ToDouble() => Numerator / (double)Denominator;
}

namespace Beutl.Audio;

/// <summary>Planar 32-bit float samples: one array per channel, all of the same length.</summary>
public sealed class AudioBuffer(int sampleRate, int channelCount, int sampleCount) : IDisposable
{
    private readonly float[][] _channels = [.. Enumerable.Range(0, channelCount).Select(_ => new float[sampleCount])];

    public int SampleRate { get; } = sampleRate;

    public int ChannelCount { get; } = channelCount;

    public int SampleCount { get; } = sampleCount;

    public Span<float> GetChannelData(int channel) => _channels[channel];

    public void Dispose()
    {
    }
}

/// <summary>A second-order IIR filter in direct form I; its state carries over between calls.</summary>
public sealed class Biquad
{
    private double _b0 = 1, _b1, _b2, _a1, _a2;
    private double _x1, _x2, _y1, _y2;

    /// <summary>Sets the coefficients, normalized so that a0 is 1, and clears the state.</summary>
    public void Configure(double b0, double b1, double b2, double a1, double a2)
    {
        (_b0, _b1, _b2, _a1, _a2) = (b0, b1, b2, a1, a2);
        _x1 = _x2 = _y1 = _y2 = 0;
    }

    /// <summary>Filters <paramref name="input"/> into <paramref name="output"/>; the two may be the same span.</summary>
    public void Process(ReadOnlySpan<double> input, Span<double> output)
    {
        for (int i = 0; i < input.Length; i++)
        {
            double x = input[i];
            double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            (_x2, _x1, _y2, _y1) = (_x1, x, _y1, y);
            output[i] = y;
        }
    }
}

/// <summary>The K-weighting of ITU-R BS.1770: a high-shelf pre-filter followed by the RLB high-pass.</summary>
public static class KWeighting
{
    public static void ConfigurePair(int sampleRate, Biquad pre, Biquad rlb)
    {
        double k = Math.Tan(Math.PI * 1681.974450955533 / sampleRate);
        double q = 0.7071752369554196;
        double vh = Math.Pow(10, 3.999843853973347 / 20);
        double vb = Math.Pow(vh, 0.4996667741545416);
        double a0 = 1 + k / q + k * k;
        pre.Configure((vh + vb * k / q + k * k) / a0, 2 * (k * k - vh) / a0, (vh - vb * k / q + k * k) / a0,
            2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0);

        k = Math.Tan(Math.PI * 38.13547087602444 / sampleRate);
        q = 0.5003270373238773;
        a0 = 1 + k / q + k * k;
        rlb.Configure(1, -2, 1, 2 * (k * k - 1) / a0, (1 - k / q + k * k) / a0);
    }
}

/// <summary>The weight each channel's energy carries in a loudness sum (BS.1770).</summary>
public static class LoudnessChannelWeights
{
    /// <summary>0 for the low-frequency channel, 1.41 for surround channels, 1 otherwise.</summary>
    public static double GetWeight(AudioChannelLayout layout, int channel) => layout.Speakers?[channel] switch
    {
        AudioSpeaker.LowFrequency => 0,
        AudioSpeaker.BackLeft or AudioSpeaker.BackRight or AudioSpeaker.SideLeft or AudioSpeaker.SideRight => 1.41,
        _ => 1
    };
}

/// <summary>Finds the peak of the signal between samples by fourfold oversampling.</summary>
public static class TruePeakDetector
{
    private const int Factor = 4;
    private const int TapsPerPhase = 12;
    private static readonly double[][] s_phases = CreatePhases();

    /// <summary>Windowed-sinc interpolation filters, one per intermediate position.</summary>
    private static double[][] CreatePhases()
    {
        var phases = new double[Factor][];
        for (int phase = 0; phase < Factor; phase++)
        {
            phases[phase] = new double[TapsPerPhase];
            for (int tap = 0; tap < TapsPerPhase; tap++)
            {
                double t = tap - TapsPerPhase / 2 + 1 - (double)phase / Factor;
                double sinc = t == 0 ? 1 : Math.Sin(Math.PI * t) / (Math.PI * t);
                double window = 0.5 + 0.5 * Math.Cos(Math.PI * t / (TapsPerPhase / 2));
                phases[phase][tap] = sinc * window;
            }
        }

        return phases;
    }

    /// <summary>Keeps the last samples of one channel so that the interpolation runs on across appends.</summary>
    public sealed class Accumulator
    {
        private readonly double[] _history = new double[TapsPerPhase];

        /// <summary>The highest absolute value seen, at or between samples.</summary>
        public float Peak { get; private set; }

        public void Append(ReadOnlySpan<float> samples)
        {
            foreach (float sample in samples)
            {
                Array.Copy(_history, 1, _history, 0, TapsPerPhase - 1);
                _history[^1] = float.IsFinite(sample) ? sample : 0;
                double peak = Math.Abs(_history[^1]);
                foreach (double[] phase in s_phases)
                {
                    double value = 0;
                    for (int tap = 0; tap < TapsPerPhase; tap++) value += phase[tap] * _history[tap];
                    peak = Math.Max(peak, Math.Abs(value));
                }

                Peak = Math.Max(Peak, (float)peak);
            }
        }
    }
}

/*
 * REPLACEMENT for the editor's media decoding layer (outside code). It reads real files by handing
 * on to Debian's ffmpeg and ffprobe programs (installed by .ci/run): ffprobe describes the streams,
 * ffmpeg decodes audio as 32-bit float samples and video frames as BGRA pixels. The registry lists
 * the file extensions those programs read.
 */
namespace Beutl.Media.Decoding;

/// <summary>The decoders the editor can use, and the file extensions they read.</summary>
public sealed class DecoderRegistry
{
    public DecoderFileExtensions FileExtensions { get; } = new(
        ["*.mp4", "*.mov", "*.m4v", "*.mkv", "*.webm", "*.avi", "*.wmv", "*.mpg", "*.mpeg", "*.ts", "*.gif"],
        ["*.wav", "*.mp3", "*.flac", "*.ogg", "*.opus", "*.m4a", "*.aac", "*.wma", "*.aiff"]);
}

/// <summary>Extension patterns such as <c>*.mp4</c>.</summary>
public sealed class DecoderFileExtensions(IReadOnlyList<string> video, IReadOnlyList<string> audio)
{
    public IReadOnlyList<string> RegisteredVideo { get; } = video;

    public IReadOnlyList<string> RegisteredAudio { get; } = audio;

    /// <summary>The extension of a pattern as <see cref="Path.GetExtension(string)"/> gives it: <c>*.MP4</c> becomes <c>.mp4</c>.</summary>
    public static string Normalize(string pattern) => "." + pattern.TrimStart('*', '.').ToLowerInvariant();
}

public enum MediaMode
{
    AudioOnly,
    Video
}

/// <summary>What a reader should open; only <see cref="Mode"/> changes what this replacement reads.</summary>
public sealed record MediaOptions(MediaMode Mode)
{
    public bool IsBackground { get; init; }

    public bool PreferProxy { get; init; }

    public VideoDeinterlaceOptions Deinterlace { get; init; }

    public int? VideoThumbnailHeight { get; init; }
}

public sealed record AudioStreamInfo(int SampleRate, Beutl.Audio.AudioChannelLayout ChannelLayout);

public sealed record VideoStreamInfo(PixelSize FrameSize, Rational FrameRate, Rational Duration, long NumFrames);

/// <summary>A file the decoders cannot read.</summary>
public sealed class UnsupportedMediaException(string message, string path) : IOException(message)
{
    public string Path { get; } = path;
}

/// <summary>Reads one media file through ffprobe and ffmpeg.</summary>
public sealed partial class MediaReader : IDisposable
{
    private readonly string _path;
    private readonly MediaOptions _options;

    private MediaReader(string path, MediaOptions options)
    {
        _path = path;
        _options = options;
        using var probe = System.Text.Json.JsonDocument.Parse(Run("ffprobe", ["-v", "error", "-show_streams", "-show_format", "-of", "json", path], out _));
        System.Text.Json.JsonElement root = probe.RootElement;
        double formatDuration = root.TryGetProperty("format", out var format) && format.TryGetProperty("duration", out var fd)
            && double.TryParse(fd.GetString(), System.Globalization.CultureInfo.InvariantCulture, out double seconds) ? seconds : 0;
        foreach (System.Text.Json.JsonElement stream in root.TryGetProperty("streams", out var streams) ? streams.EnumerateArray() : default)
        {
            string? type = stream.GetProperty("codec_type").GetString();
            if (type == "audio" && AudioInfo is null)
            {
                AudioInfo = new(int.Parse(stream.GetProperty("sample_rate").GetString()!),
                    Beutl.Audio.AudioChannelLayout.GetDefault(stream.GetProperty("channels").GetInt32()));
            }
            else if (type == "video" && VideoInfo is null && options.Mode == MediaMode.Video)
            {
                Rational rate = ParseRational(stream.TryGetProperty("avg_frame_rate", out var avg) && avg.GetString() != "0/0" ? avg.GetString()! : stream.GetProperty("r_frame_rate").GetString()!);
                double duration = stream.TryGetProperty("duration", out var sd) && double.TryParse(sd.GetString(), System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : formatDuration;
                long frames = stream.TryGetProperty("nb_frames", out var nb) && long.TryParse(nb.GetString(), out long n) ? n : 0;
                VideoInfo = new(new PixelSize(stream.GetProperty("width").GetInt32(), stream.GetProperty("height").GetInt32()),
                    rate, new Rational((long)Math.Round(duration * 1000), 1000), frames);
            }
        }
    }

    public bool HasAudio => AudioInfo is not null;

    public bool HasVideo => VideoInfo is not null;

    public AudioStreamInfo AudioInfo { get; } = null!;

    public VideoStreamInfo VideoInfo { get; } = null!;

    /// <summary>Opens <paramref name="path"/>; throws <see cref="UnsupportedMediaException"/> when ffprobe cannot read it.</summary>
    public static MediaReader Open(string path, MediaOptions options, DecoderRegistry decoders)
    {
        ArgumentNullException.ThrowIfNull(decoders);
        return new MediaReader(path, options);
    }

    /// <summary>
    /// Decodes <paramref name="count"/> sample frames from frame <paramref name="start"/> at the stream's own
    /// rate; near the end the buffer is shorter. False when ffmpeg fails.
    /// </summary>
    public bool ReadAudio(int start, int count, out Beutl.Audio.AudioBuffer buffer)
    {
        buffer = null!;
        if (!HasAudio) return false;
        int channels = AudioInfo.ChannelLayout.ChannelCount;
        byte[] bytes;
        try
        {
            // Seeking before the input decodes from the nearest point before and drops up to the exact time.
            string seconds = ((double)start / AudioInfo.SampleRate).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            Run("ffmpeg", ["-v", "error", "-nostdin", "-ss", seconds, "-i", _path, "-vn", "-af", $"atrim=end_sample={count}",
                "-f", "f32le", "-acodec", "pcm_f32le", "-ac", $"{channels}", "-ar", $"{AudioInfo.SampleRate}", "-"], out bytes);
        }
        catch (UnsupportedMediaException)
        {
            return false;
        }

        ReadOnlySpan<float> samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes);
        int frames = Math.Min(count, samples.Length / channels);
        buffer = new Beutl.Audio.AudioBuffer(AudioInfo.SampleRate, channels, frames);
        for (int channel = 0; channel < channels; channel++)
        {
            Span<float> data = buffer.GetChannelData(channel);
            for (int i = 0; i < frames; i++) data[i] = samples[i * channels + channel];
        }

        return true;
    }

    /// <summary>
    /// Decodes frame <paramref name="frame"/> as BGRA pixels, deinterlaced and scaled to the thumbnail
    /// height when the options ask for it. False when there is no such frame.
    /// </summary>
    public bool ReadVideo(int frame, ref Ref<Bitmap> image)
    {
        if (!HasVideo || frame < 0) return false;
        PixelSize size = VideoInfo.FrameSize;
        var filters = new List<string>();
        if (_options.Deinterlace.Enabled) filters.Add("yadif");
        if (_options.VideoThumbnailHeight is { } height && height < size.Height)
        {
            size = new PixelSize(Math.Max(1, size.Width * height / size.Height), height);
            filters.Add($"scale={size.Width}:{size.Height}");
        }

        double seconds = (frame - 0.25) * VideoInfo.FrameRate.Denominator / VideoInfo.FrameRate.Numerator;
        byte[] bytes;
        try
        {
            Run("ffmpeg", ["-v", "error", "-nostdin", "-ss", Math.Max(0, seconds).ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", _path,
                "-an", .. filters.Count > 0 ? new[] { "-vf", string.Join(',', filters) } : [], "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "bgra", "-"], out bytes);
        }
        catch (UnsupportedMediaException)
        {
            return false;
        }

        if (bytes.Length < size.Width * size.Height * 4) return false;
        var bitmap = new Bitmap(size.Width, size.Height);
        for (int y = 0; y < size.Height; y++)
            bytes.AsSpan(y * size.Width * 4, size.Width * 4).CopyTo(System.Runtime.InteropServices.MemoryMarshal.AsBytes(bitmap.GetRow<Pixel.Bgra8888>(y)));
        image = Ref<Bitmap>.Create(bitmap);
        return true;
    }

    public void Dispose()
    {
    }

    private static Rational ParseRational(string text)
    {
        string[] parts = text.Split('/');
        return new Rational(long.Parse(parts[0]), parts.Length > 1 ? long.Parse(parts[1]) : 1);
    }

    /// <summary>Runs an ffmpeg program and returns its standard output as text; <paramref name="bytes"/> gets it raw.</summary>
    private string Run(string program, string[] arguments, out byte[] bytes)
    {
        var start = new System.Diagnostics.ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        using System.Diagnostics.Process process = System.Diagnostics.Process.Start(start)
            ?? throw new UnsupportedMediaException($"{program} could not be started.", _path);
        Task<string> errors = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        process.StandardOutput.BaseStream.CopyTo(output);
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new UnsupportedMediaException($"'{_path}' cannot be read: {errors.Result.Trim()}", _path);
        bytes = output.ToArray();
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}

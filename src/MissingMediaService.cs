using System.Security.Cryptography;
using Beutl.Editor.Services;
using Beutl.Graphics3D.Models;
using Beutl.IO;
using Beutl.Serialization;
using Beutl.Media;
using Beutl.Media.Decoding;
using Beutl.Media.Source;

namespace Beutl.Editor;

/// <summary>The kinds of media a project can miss.</summary>
public enum MissingMediaKind
{
    Image,
    Video,
    Sound,
    Model,
    Cube,
    Font
}

/// <summary>The size and SHA-256 of a media file, to tell whether a replacement is the same file.</summary>
public sealed record MediaFileFingerprint(long Length, string Sha256)
{
    public static async Task<MediaFileFingerprint> ReadAsync(string path, CancellationToken token)
    {
        await using FileStream stream = File.OpenRead(path);
        return new(stream.Length, Convert.ToHexString(await SHA256.HashDataAsync(stream, token)));
    }
}

/// <summary>Finds and repairs media files that a project uses and cannot find.</summary>
/// <param name="isUnavailable">Files the caller knows cannot be used as a replacement.</param>
/// <param name="decoders">Reads video and audio files to check them.</param>
/// <param name="fonts">Reads font files; the shared font manager when null.</param>
internal sealed class MissingMediaService(Func<string, bool> isUnavailable, DecoderRegistry decoders, FontManager? fonts)
{
    private readonly FontManager _fonts = fonts ?? FontManager.Instance;

    /// <summary>The file a model value reads, or null when it reads none.</summary>
    public static Uri? GetUri(object value) => value is MediaSource { HasUri: false } ? null : (value as IFileSource)?.Uri;

    /// <summary>The kind of media a model value is, or null when it is none.</summary>
    public static MissingMediaKind? GetKind(object? value) => value switch
    {
        ImageSource => MissingMediaKind.Image,
        VideoSource => MissingMediaKind.Video,
        SoundSource => MissingMediaKind.Sound,
        ModelSource => MissingMediaKind.Model,
        FontFamily => MissingMediaKind.Font,
        _ => null
    };

    /// <summary>True when the file at <paramref name="path"/> is the one <paramref name="media"/> recorded.</summary>
    public static async Task<bool> MatchesFingerprintAsync(MissingMedia media, string path, ModelSource? source, CancellationToken token)
        => media.Fingerprint == await MediaFileFingerprint.ReadAsync(path, token);

    /// <summary>
    /// Checks that <paramref name="path"/> can stand in for <paramref name="media"/> and returns a source
    /// that reads it; throws when the file is missing, unavailable or not readable as that kind.
    /// </summary>
    public Task<IFileSource> ValidateAsync(MissingMedia media, string path, CancellationToken token) => Task.Run<IFileSource>(() =>
    {
        if (!File.Exists(path) || isUnavailable(path)) throw new FileNotFoundException("The replacement file cannot be used.", path);
        Uri uri = UriHelper.CreateFromPath(path);
        switch (media.Kind)
        {
            case MissingMediaKind.Image:
                using (SkiaSharp.SKCodec? codec = SkiaSharp.SKCodec.Create(path))
                    return codec is null ? throw Unreadable() : new ImageSource(uri);
            case MissingMediaKind.Video or MissingMediaKind.Sound:
                bool video = media.Kind == MissingMediaKind.Video;
                using (MediaReader reader = MediaReader.Open(path, new MediaOptions(video ? MediaMode.Video : MediaMode.AudioOnly), decoders))
                {
                    if (video ? !reader.HasVideo : !reader.HasAudio) throw Unreadable();
                }

                return video ? new VideoSource(uri) : new SoundSource(uri);
            case MissingMediaKind.Model:
                var model = new ModelSource();
                model.ReadFrom(uri);
                return model.MeshCount == 0 ? throw Unreadable() : model;
            case MissingMediaKind.Font:
                return _fonts.ReadFamilyName(path) is null ? throw Unreadable() : new FontFile(uri);
            default:
                throw new NotSupportedException($"{media.Kind} files cannot be checked.");
        }

        InvalidDataException Unreadable() => new($"'{path}' cannot be read as {media.Kind}.");
    }, token);

    /// <summary>The font files in <paramref name="directory"/> of <paramref name="family"/>, <paramref name="picked"/> first.</summary>
    public Task<IReadOnlyList<string>> FindFontFamilyFilesAsync(FontFamily family, string directory, CancellationToken token, string? picked = null)
        => SelectFontFamilyFilesAsync(family, picked, Directory.EnumerateFiles(directory), token);

    /// <summary>The distinct files among <paramref name="picked"/> and <paramref name="candidates"/> that belong to <paramref name="family"/>.</summary>
    public Task<IReadOnlyList<string>> SelectFontFamilyFilesAsync(FontFamily family, string? picked, IEnumerable<string> candidates, CancellationToken token)
        => Task.Run<IReadOnlyList<string>>(() => candidates.Prepend(picked).OfType<string>()
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.Ordinal)
            .Where(file => !token.IsCancellationRequested && File.Exists(file) && _fonts.ReadFamilyName(file) == family.Name)
            .ToArray(), token);

    /// <summary>A font file that stands in for a missing font family.</summary>
    private sealed class FontFile(Uri uri) : MediaSource(uri);
}

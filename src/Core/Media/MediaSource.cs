using System.Text.Json;
using System.Text.Json.Serialization;
using Beutl.Composition;
using Beutl.Graphics;
using Beutl.IO;
using Beutl.Media;
using Beutl.Media.Source;
using SkiaSharp;

namespace Beutl.Media.Source
{
    /// <summary>A media file that a model value reads; a source made in memory has no <see cref="Uri"/>.</summary>
    public abstract class MediaSource(Uri? uri) : IFileSource
    {
        private Uri? _uri = uri;

        public Uri Uri => _uri ?? throw new InvalidOperationException("The source has no file.");

        public bool HasUri => _uri is not null;

        /// <summary>Points the source at another file.</summary>
        public virtual void ReadFrom(Uri uri) => _uri = uri;
    }

    public sealed class ImageSource(Uri? uri) : MediaSource(uri)
    {
        /// <summary>The picture decoded for rendering; offline when the file or data could not be read.</summary>
        public sealed class Resource(Bitmap? bitmap) : IDisposable
        {
            public Bitmap? Bitmap { get; } = bitmap;

            public bool IsOffline => Bitmap is null;

            public void Dispose() => Bitmap?.Dispose();
        }

        /// <summary>Decodes the picture from its file or from the base64 data of a data URI.</summary>
        public Resource ToResource(CompositionContext context)
        {
            byte[]? bytes = !HasUri ? null
                : Uri.IsFile ? (File.Exists(Uri.LocalPath) ? File.ReadAllBytes(Uri.LocalPath) : null)
                : Uri.Scheme == "data" ? Convert.FromBase64String(Uri.OriginalString[(Uri.OriginalString.IndexOf(',') + 1)..])
                : null;
            SKBitmap? decoded = bytes is null ? null : SKBitmap.Decode(bytes);
            return new Resource(decoded is null ? null : new Bitmap(decoded));
        }
    }

    public static class MediaSourceExtensions
    {
        /// <summary>A source of type <typeparamref name="T"/> that reads <paramref name="uri"/>.</summary>
        public static T Open<T>(Uri uri)
            where T : MediaSource
            => (T)Activator.CreateInstance(typeof(T), uri)!;
    }

    public sealed class VideoSource(Uri? uri) : MediaSource(uri);

    public sealed class SoundSource(Uri? uri) : MediaSource(uri);

    /// <summary>Writes a source as its file's URI and reads it back as a source of the value's type.</summary>
    internal sealed class MediaSourceJsonConverter : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => typeof(MediaSource).IsAssignableFrom(typeToConvert) && !typeToConvert.IsAbstract;

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
            => (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(typeToConvert))!;

        private sealed class Converter<T> : JsonConverter<T>
            where T : MediaSource
        {
            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
                => (T)Activator.CreateInstance(typeToConvert, new Uri(reader.GetString()!))!;

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            {
                if (value.HasUri) writer.WriteStringValue(value.Uri.AbsoluteUri);
                else writer.WriteNullValue();
            }
        }
    }
}

namespace Beutl.Graphics3D.Models
{
    /// <summary>A 3D model file and the files it reads beside it.</summary>
    public sealed class ModelSource(Uri? uri) : MediaSource(uri)
    {
        public ModelSource() : this(null)
        {
        }

        /// <summary>The meshes read from the file; none until <see cref="ReadFrom"/> has loaded it.</summary>
        public int MeshCount { get; private set; }

        /// <summary>The model file and every local file it loads, such as materials and textures.</summary>
        public IReadOnlyList<string> Dependencies { get; private set; } = [];

        public override void ReadFrom(Uri uri)
        {
            (int meshes, string[] files) = ModelFileReader.Read(uri.LocalPath);
            base.ReadFrom(uri);
            Restore(meshes, files);
        }

        /// <summary>A copy of the file and what was read from it, for <see cref="Restore(ModelSource)"/>.</summary>
        public ModelSource CaptureState()
        {
            var state = new ModelSource(HasUri ? Uri : null);
            state.Restore(MeshCount, Dependencies);
            return state;
        }

        /// <summary>Takes the file and what was read from it from <paramref name="state"/> without reading again.</summary>
        public void Restore(ModelSource state)
        {
            if (state.HasUri) base.ReadFrom(state.Uri);
            Restore(state.MeshCount, state.Dependencies);
        }

        private void Restore(int meshes, IReadOnlyList<string> files)
        {
            MeshCount = meshes;
            Dependencies = files;
        }
    }
}

namespace Beutl.Graphics3D.Models
{
    /// <summary>A drawable that shows a 3D model.</summary>
    public sealed class Model3D : Drawable
    {
        public IProperty<ModelSource?> Source { get; } = new Property<ModelSource?>(nameof(Source), null);
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;
using Beutl.IO;
using Beutl.Media.Source;

namespace Beutl.Media.Source
{
    /// <summary>A media file that a model value reads; a source made in memory has no <see cref="Uri"/>.</summary>
    public abstract class MediaSource(Uri? uri) : IFileSource
    {
        public Uri Uri => uri ?? throw new InvalidOperationException("The source has no file.");

        public bool HasUri => uri is not null;
    }

    public sealed class ImageSource(Uri? uri) : MediaSource(uri);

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
    /// <summary>A 3D model file.</summary>
    public sealed class ModelSource(Uri? uri) : MediaSource(uri)
    {
        /// <summary>The meshes read from the file; none until a model reader has loaded it.</summary>
        public int MeshCount { get; init; }
    }
}

using Beutl.IO;
using Beutl.Media.Source;

namespace Beutl.Editor;

/// <summary>Finds and repairs media files that a project uses and cannot find.</summary>
internal static class MissingMediaService
{
    /// <summary>The file a model value reads, or null when it reads none.</summary>
    public static Uri? GetUri(object value) => value is MediaSource { HasUri: false } ? null : (value as IFileSource)?.Uri;
}

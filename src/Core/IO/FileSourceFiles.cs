using Beutl.Graphics3D.Models;
using Beutl.Media.Source;

namespace Beutl.IO;

/// <summary>The local files that model values read.</summary>
public static class FileSourceFiles
{
    /// <summary>A model's files are its own file, then the files it loads.</summary>
    public static IEnumerable<string> EnumerateLocalPaths(IFileSource source)
        => source is MediaSource { HasUri: false } || !source.Uri.IsFile ? []
            : source is ModelSource model ? new[] { source.Uri.LocalPath }.Concat(model.Dependencies).Distinct(StringComparer.Ordinal)
            : [source.Uri.LocalPath];

    public static IEnumerable<string> EnumerateReferencedPaths(object? value)
        => value is IFileSource source ? EnumerateLocalPaths(source) : [];
}

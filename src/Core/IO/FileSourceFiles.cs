using Beutl.Media.Source;

namespace Beutl.IO;

/// <summary>The local files that model values read.</summary>
public static class FileSourceFiles
{
    public static IEnumerable<string> EnumerateLocalPaths(IFileSource source)
        => source is MediaSource { HasUri: false } || !source.Uri.IsFile ? [] : [source.Uri.LocalPath];

    public static IEnumerable<string> EnumerateReferencedPaths(object? value)
        => value is IFileSource source ? EnumerateLocalPaths(source) : [];
}

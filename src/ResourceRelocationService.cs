using Beutl.Graphics3D.Models;
using Beutl.IO;

namespace Beutl.Editor;

/// <summary>Moves the model's file references to other files.</summary>
internal static class ResourceRelocationService
{
    /// <summary>
    /// Points <paramref name="source"/> at <paramref name="uri"/>. A model takes the state already read in
    /// <paramref name="validated"/>, unless <paramref name="rebuildExteriorModel"/> asks for the file to
    /// be read again.
    /// </summary>
    public static void RelinkFileSource(IFileSource source, Uri uri, ModelSource? validated, bool rebuildExteriorModel)
    {
        if (source is ModelSource model && validated is not null && !rebuildExteriorModel)
            model.Restore(validated);
        else
            source.ReadFrom(uri);
    }

    /// <summary>
    /// The folder that holds a model file and all of its files, and those files with the model file
    /// first. For /x/car/car.obj with /x/car/tex/a.png the root is /x/car.
    /// </summary>
    public static (string Root, string[] Files) GetModelFileLayout(string source, IEnumerable<string> files)
    {
        string[] all = [.. files.Prepend(source).Select(Path.GetFullPath).Distinct(StringComparer.Ordinal)];
        string root = Path.GetDirectoryName(all[0])!;
        while (!all.All(file => ProjectAssetPaths.IsBelow(root, file)))
            root = Path.GetDirectoryName(root) ?? throw new IOException("The model's files share no folder.");
        return (root, all);
    }
}

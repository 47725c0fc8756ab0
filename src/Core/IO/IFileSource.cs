namespace Beutl.IO;

/// <summary>A model value that reads its content from a file.</summary>
public interface IFileSource
{
    Uri Uri { get; }

    /// <summary>Points the value at another file.</summary>
    void ReadFrom(Uri uri);
}

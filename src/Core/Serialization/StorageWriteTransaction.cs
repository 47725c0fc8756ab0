namespace Beutl.Serialization;

/// <summary>
/// Keeps the earlier content of every document file stored while it is the current transaction (on
/// this flow of work), so that <see cref="Rollback"/> can put the files back as they were.
/// </summary>
public sealed class StorageWriteTransaction : IDisposable
{
    private static readonly AsyncLocal<StorageWriteTransaction?> s_current = new();
    private readonly StorageWriteTransaction? _previous;
    private readonly List<(string File, byte[]? Content)> _originals = [];
    private bool _completed;

    private StorageWriteTransaction(StorageWriteTransaction? previous) => _previous = previous;

    internal static StorageWriteTransaction? Current => s_current.Value;

    public static StorageWriteTransaction Begin() => s_current.Value = new StorageWriteTransaction(s_current.Value);

    /// <summary>Called before <paramref name="file"/> is written; the first call for a file keeps its content.</summary>
    internal void Preserve(string file)
    {
        lock (_originals)
        {
            if (_completed || _originals.Any(original => original.File == file)) return;
            _originals.Add((file, File.Exists(file) ? File.ReadAllBytes(file) : null));
        }
    }

    /// <summary>Keeps what was written.</summary>
    public void Commit()
    {
        lock (_originals) _completed = true;
    }

    /// <summary>Puts every written file back, newest first; false when one of them could not be put back.</summary>
    public bool Rollback()
    {
        lock (_originals)
        {
            if (_completed) return true;
            _completed = true;
            bool restored = true;
            foreach ((string file, byte[]? content) in Enumerable.Reverse(_originals))
            {
                try
                {
                    if (content is null) File.Delete(file);
                    else File.WriteAllBytes(file, content);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    restored = false;
                }
            }

            return restored;
        }
    }

    public void Dispose()
    {
        if (s_current.Value == this) s_current.Value = _previous;
    }
}

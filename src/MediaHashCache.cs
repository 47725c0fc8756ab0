/*
 * Keeps fingerprints of media files, keyed by full path, in a JSON file in a .beutl folder beside
 * the scene so that a file whose size and write time are unchanged can reuse its stored hash. Load
 * reads whatever valid entries exist into one map, Find answers only from that loaded map, and Add
 * records fresh fingerprints into a second map. Save merges the two maps and writes the file only
 * when the merged result differs from what was loaded.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Beutl.Editor;

internal sealed class MediaHashCache
{
    internal const string FileName = "media-hashes.json";
    private const string LengthKey = "Length";
    private const string TimeKey = "LastWriteTimeUtcTicks";
    private const string HashKey = "Sha256";

    /// <summary>
    /// Full path of the cache file, fixed at load time and reused by Save.
    /// </summary>
    private readonly string _path;

    /// <summary>
    /// Entries read from disk; Find looks only here, never at entries added this run.
    /// </summary>
    private readonly Dictionary<string, Entry> _stored;


    /// <summary>
    /// Entries recorded this run through Add, with keys compared ordinally and so case-sensitively.
    /// </summary>
    private readonly Dictionary<string, Entry> _read
        = new(StringComparer.Ordinal);

    private MediaHashCache(string path, Dictionary<string, Entry> stored)
    {
        _path = path;

        _stored = stored;
    }

    public static MediaHashCache Load(Uri sceneUri)
    {
        string directory = Path.GetDirectoryName(sceneUri.LocalPath)!;

        string path = Path.Combine(directory, ".beutl", FileName);

        Dictionary<string, Entry> map = new(StringComparer.Ordinal);

        try
        {
            // If the root is not a JSON object, the cache simply starts empty.
            if (JsonHelper.JsonRestore(path) is JsonObject root)
            {
                foreach ((string key, JsonNode? node) in root)
                {
                    if (node is not JsonObject value)
                    {
                        continue;
                    }

                    // Each entry is checked field by field, and a malformed entry is skipped on
                    // its own without discarding the rest.
                    if (value[LengthKey] is not JsonValue lengthNode
                        || !lengthNode.TryGetValue(out long length))
                    {
                        continue;
                    }

                    if (value[TimeKey] is not JsonValue timeNode
                        || !timeNode.TryGetValue(out long ticks))
                    {
                        continue;
                    }

                    if (value[HashKey] is not JsonValue hashNode
                        || !hashNode.TryGetValue(out string? hash))
                    {
                        continue;
                    }

                    // An entry saved with a null or empty hash is dropped here, so that file gets
                    // hashed again on the next run.
                    if (!string.IsNullOrEmpty(hash))
                    {
                        map[key] = new Entry(length, ticks, hash);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked or unreadable cache only costs a rehash.
        }

        return new MediaHashCache(path, map);
    }

    /// <summary>
    /// Example: a stored entry of 1000 bytes with ticks T misses when the file now has ticks T+1 or
    /// 1001 bytes, so the caller must rehash it.
    /// </summary>
    public string? Find(FileInfo file)
    {
        if (!_stored.TryGetValue(file.FullName, out Entry? entry)
            || entry.Length != file.Length
            || entry.LastWriteTimeUtcTicks != file.LastWriteTimeUtc.Ticks)
        {
            return null;
        }

        return entry.Sha256;
    }

    public void Add(FileInfo file, string? hash)
    {
        // A later Add for the same path replaces the earlier one.
        _read[file.FullName] = new Entry(file.Length, file.LastWriteTimeUtc.Ticks, hash);
    }

    public void Save(bool readEveryFile)
    {
        // readEveryFile decides whether stored entries that were not read this run
        // are dropped (true) or carried over untouched (false).
        var merged = new SortedDictionary<string, Entry>(StringComparer.Ordinal);

        // Concat puts _read last, so a fresh entry overwrites a stored one for the same path.
        IEnumerable<KeyValuePair<string, Entry>> source = readEveryFile
            ? _read
            : _stored.Concat(_read);

        foreach ((string path, Entry entry) in source)
        {
            merged[path] = entry;
        }

        // Only touch the disk when the file would actually change.
        if (merged.Count == _stored.Count
            && merged.All(pair => _stored.TryGetValue(pair.Key, out Entry? entry) && entry == pair.Value))
        {
            return;
        }

        var root = new JsonObject();

        foreach ((string path, Entry entry) in merged)
        {
            root[path] = new JsonObject
            {
                [LengthKey] = entry.Length,
                [TimeKey] = entry.LastWriteTimeUtcTicks,
                [HashKey] = entry.Sha256
            };
        }

        // The .beutl folder may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

        JsonHelper.JsonSave(root, _path);
    }

    private sealed record Entry(long Length, long LastWriteTimeUtcTicks, string? Sha256);
}

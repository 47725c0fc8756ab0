/*
 * Holds the saved journal of a history-combine run and reads it back from disk. The journal is
 * stored as indented JSON with null values left out. LoadAsync returns null when the file is
 * missing and reports malformed JSON as InvalidOperationException. It also rejects any Version
 * other than 1, and it rebuilds Rewrites with an ordinal comparer. CombineHistoryPush records the
 * state of one ref push, and CombineHistoryPreview holds a summary for display.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Beutl.Editor.VersionControl;

internal sealed class CombineHistoryJournal
{
    private static readonly JsonSerializerOptions s_options = new()
    {
        WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
    public int Version { get; set; } = 1;
    public string BaseCommit { get; set; } = string.Empty;
    public string CheckedOutRef { get; set; } = string.Empty;
    public string CheckedOutOld { get; set; } = string.Empty;
    public string CheckedOutNew { get; set; } = string.Empty;
    public List<string> BackupRefs { get; set; } = [];
    public Dictionary<string, string> Rewrites { get; set; } = new(StringComparer.Ordinal);
    public List<CombineHistoryPush> Pushes { get; set; } = [];
    public bool LocalRefsUpdated { get; set; }

    public static async Task<CombineHistoryJournal?> LoadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;

        await using var stream = File.OpenRead(path);
        CombineHistoryJournal? result;
        try
        {
            result = await JsonSerializer.DeserializeAsync<CombineHistoryJournal>(
                stream, s_options, cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(
                $"The combine journal '{path}' is invalid.", exception);
        }

        // This pattern also rejects a file whose whole content is the JSON literal null, because
        // the result is then null.
        if (result is not { Version: 1 })
            throw new InvalidOperationException(
                $"The combine journal '{path}' cannot be read by this version of Beutl.");
        // The deserializer builds its own dictionary, so it is copied here to make key lookups
        // ordinal, as they are for a new journal.
        result.Rewrites = new(result.Rewrites, StringComparer.Ordinal);
        return result;
    }
}

internal sealed class CombineHistoryPush
{
    public string RemoteRef { get; set; } = string.Empty;
    public string TrackingRef { get; set; } = string.Empty;
    public string Old { get; set; } = string.Empty;
    public string? New { get; set; }
    public bool IsBranch { get; set; }
    /// <summary>
    /// Done is recorded for each push, so a resumed run can tell which pushes have already
    /// finished.
    /// </summary>
    public bool Done { get; set; }
}

internal sealed record CombineHistoryPreview(
    string BaseCommit,
    DateTimeOffset BaseDate,
    int CombinedSnapshotCount,
    long FreedLfsBytes,
    IReadOnlyList<string> RemovedTags,
    bool HasChanges,
    bool ResumesPendingPush);

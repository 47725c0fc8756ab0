/*
 * Describes asset work for collect, quarantine and restore. Each item groups file entries, each
 * with a source, a destination and an optional size-and-time stamp. An item also carries issues
 * that block some or all actions. A preview sorts items into one list per action under a batch id.
 */
using System;
using System.IO;
using System.Linq;

namespace Beutl.Editor;

internal sealed record ProjectAssetFile(string Path, string Destination, ProjectAssetStamp? Stamp);

internal readonly record struct ProjectAssetStamp(
    long Length,
    DateTime LastWriteTimeUtc,
    DateTime CreationTimeUtc)
{
    /// <summary>
    /// A missing file gives null rather than a zero stamp, so absence stays distinguishable.
    /// </summary>
    internal static ProjectAssetStamp? Read(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            return null;

        return new ProjectAssetStamp(info.Length, info.LastWriteTimeUtc, info.CreationTimeUtc);
    }
}

internal sealed record ProjectAssetItem(
    ProjectAssetFile[] Files,
    ProjectAssetIssue? BlockingIssue = null)
{
    /// <summary>
    /// Files must be non-empty; the first entry supplies the item's path and destination.
    /// </summary>
    public string Path => Files[0].Path;
    public string Destination => Files[0].Destination;
    /// <summary>
    /// Entries without a stamp count as zero bytes; stamps of 100 and null sum to 100.
    /// </summary>
    public long Size => Files.Sum(static file => file.Stamp?.Length ?? 0);
    internal ProjectAssetIssue? RestoreIssue { get; init; }
    internal ProjectAssetIssue? Issue => BlockingIssue ?? RestoreIssue;
    /// <summary>
    /// A blocking issue forbids every action, while a restore issue forbids only Restore.
    /// </summary>
    internal bool CanApply(ProjectAssetAction action) => BlockingIssue == null &&
        (action != ProjectAssetAction.Restore || RestoreIssue == null);
}

internal sealed record ProjectAssetPreview(
    Guid Batch,
    ProjectAssetItem[] External,
    ProjectAssetItem[] Unused,
    ProjectAssetItem[] Quarantined,
    ProjectAssetIssue? CleanupIssue)
{
    /// <summary>
    /// Any action other than Collect or Quarantine, Restore included, maps to the quarantined
    /// items.
    /// </summary>
    internal ProjectAssetItem[] ForAction(ProjectAssetAction action)
        => action switch
        {
            ProjectAssetAction.Collect => External,
            ProjectAssetAction.Quarantine => Unused,
            _ => Quarantined,
        };
}

internal enum ProjectAssetAction
{
    Collect,
    Quarantine,
    Restore,
    Delete,
}

/// <summary>Why an asset action cannot be taken.</summary>
internal enum ProjectAssetIssue
{
    Missing,
    InUse,
    SharedReference,
    IncompleteReferences,
    EditHistory,
    DestinationExists,
    UnsafePath,
    Unavailable,
}

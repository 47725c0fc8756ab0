/*
 * The private constructor means only the three nested records can derive, so a switch over Head,
 * Commit and ParentOf covers every case. Records compare by value, so equal SHAs mean equal
 * revisions.
 */
namespace Beutl.Editor.VersionControl;

/// <summary>
/// Identifies the project Git revision whose immutable source files must be read.
/// </summary>
internal abstract record ProjectRevision
{
    private ProjectRevision()
    {
    }

    /// <summary>The workspace files that would be preserved by committing now.</summary>
    public sealed record Head : ProjectRevision;

    /// <summary>An immutable commit; its verified peeled SHA is resolved by the reader.</summary>
    public sealed record Commit(string Sha) : ProjectRevision;

    /// <summary>The first parent of an immutable commit; a root commit has no such revision.</summary>
    public sealed record ParentOf(string Sha) : ProjectRevision;
}

/*
 * Groups the possible results of a push or pull as nested records under one abstract base, and
 * callers pattern-match on the case and read the stderr text or guidance it carries.
 */
namespace Beutl.Editor.VersionControl;

/// <summary>
/// Outcome of an explicit remote push/pull. Expected remote failures (auth, remote ahead,
/// network, dirty working tree, arbitrary git error) are reported as an outcome the UI
/// renders instead of as an exception.
/// </summary>
internal abstract record RemoteOpResult
{
    /// <summary>
    /// Only the nested records can reach this private constructor, so no other type can derive from
    /// the base and a switch over these cases covers all of them.
    /// </summary>
    private RemoteOpResult() { }

    /// <summary>Succeeded; optionally carries the URLs a push went to.</summary>
    public sealed record Success(IReadOnlyList<string>? PushUrls = null) : RemoteOpResult;

    /// <summary>Credentials missing or stale (guidance plus raw stderr).</summary>
    public sealed record AuthFailed(string Guidance, string Stderr) : RemoteOpResult;

    /// <summary>The remote moved ahead — pull first.</summary>
    public sealed record Diverged(string Stderr) : RemoteOpResult;

    /// <summary>No connection / remote unreachable.</summary>
    public sealed record Offline(string Stderr) : RemoteOpResult;

    /// <summary>The working tree has uncommitted changes.</summary>
    public sealed record RepositoryDirty : RemoteOpResult;

    /// <summary>Anything else git refused.</summary>
    public sealed record Failed(string Stderr) : RemoteOpResult;
}

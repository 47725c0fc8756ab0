/*
 * Declares the exception raised when Git reads pass a byte cap, along with a record holding a
 * committed snapshot's message and kind.
 */
using System.Buffers;
using System.Security.Cryptography;
using Beutl.Engine;
using Beutl.IO;

namespace Beutl.Editor.VersionControl;

/// <summary>Thrown when an operation would exceed the injected non-negative read byte cap.</summary>
internal sealed class RevisionReadLimitExceededException(long limitBytes)
    : InvalidOperationException($"The files read from Git exceed {limitBytes} bytes.")
{
    /// <summary>
    /// Exposes the cap so handlers can report it without parsing the message.
    /// </summary>
    public long LimitBytes { get; } = limitBytes;
}

/// <summary>
/// Immutable committed revision of a project's source state.
/// </summary>
internal sealed record ProjectVersionControlFinalSnapshot(string Message, SnapshotKind Kind);

/// <summary>Whether a snapshot was committed at the user's request or automatically.</summary>
internal enum SnapshotKind
{
    Manual,
    Automatic,
}

/*
 * Holds immutable records for a git command's result and the settings for running it, plus shared
 * option instances for local and network runs.
 */
using System;
using System.Collections.Generic;

namespace Beutl.Editor.VersionControl;

internal sealed record GitCommandResult(
    int ExitCode,
    string Stdout,
    string Stderr,
    bool StdoutTruncated = false,
    byte[]? StdoutBytes = null);

internal sealed record GitCommandOptions(
    GitCommandExecutionKind ExecutionKind,
    IReadOnlyDictionary<string, string>? EnvironmentOverrides = null,
    int? MaxStdoutBytes = null,
    string? StandardInput = null,
    bool UseLiteralPathspecs = true,
    bool CaptureStdoutBytes = false,
    IProgress<string>? StdoutProgress = null)
{
    /// <summary>
    /// Created once and shared; a caller needing other settings can copy one with a with
    /// expression, which leaves literal pathspecs on by default.
    /// </summary>
    public static GitCommandOptions Local { get; } = new(GitCommandExecutionKind.Local);
    public static GitCommandOptions Network { get; } = new(GitCommandExecutionKind.Network);
}

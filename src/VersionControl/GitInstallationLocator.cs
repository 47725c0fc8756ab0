/*
 * Finds the git program: the path the version-control settings name, else "git" on the PATH. It is
 * available when "git --version" runs and succeeds.
 */
using System.ComponentModel;
using Beutl.Configuration;

namespace Beutl.Editor.VersionControl;

/// <summary>The git program to run, or null with the reason it cannot be run.</summary>
internal sealed record GitAvailability(string? ExecutablePath, string Detail)
{
    public bool IsAvailable => ExecutablePath is not null;
}

internal sealed class GitInstallationLocator(VersionControlConfig config)
{
    public async Task<GitAvailability> LocateAsync(CancellationToken cancellationToken)
    {
        string executable = string.IsNullOrWhiteSpace(config.GitExecutablePath) ? "git" : config.GitExecutablePath;
        try
        {
            GitCommandResult result = await new GitCliRunner(executable)
                .RunAsync(Environment.CurrentDirectory, ["--version"], GitCommandOptions.Local, cancellationToken);
            return result.ExitCode == 0
                ? new GitAvailability(executable, result.Stdout.Trim())
                : new GitAvailability(null, result.Stderr.Trim());
        }
        catch (Win32Exception ex)
        {
            return new GitAvailability(null, ex.Message);
        }
    }
}

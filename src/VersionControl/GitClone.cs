/*
 * Defines the error raised when remote credentials cannot be saved, and a cloner that reports Git
 * availability through the installation locator and hands trimmed string URLs to the parsed-remote
 * clone overload. Progress messages can be wrapped so each one passes through the remote's
 * diagnostic redaction before reaching the caller. Helpers check that the clone target is absent
 * or an empty real directory, and collect project files from a cloned tree breadth-first.
 */
using Beutl.Language;

namespace Beutl.Editor.VersionControl;

internal sealed class GitCredentialStorageException : Exception
{
    public GitCredentialStorageException() : base(Strings.VersionControl_RemoteCredentialsSaveFailed)
    {
    }
}

internal sealed partial class GitRepositoryCloner
{
    private readonly GitInstallationLocator _installation;
    /// <summary>
    /// Optional factory taking a string; stays null when the caller supplies none.
    /// </summary>
    private readonly Func<string, IGitCliRunner>? _runnerFactory;

    public GitRepositoryCloner(GitInstallationLocator installation, Func<string, IGitCliRunner>? runnerFactory = null)
    {
        _installation = installation;
        _runnerFactory = runnerFactory;
    }

    public Task<GitAvailability> GetAvailabilityAsync(CancellationToken cancellationToken)
    {
        return _installation.LocateAsync(cancellationToken);
    }

    public Task CloneAsync(string remoteUrl, string destination, string? revision = null, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        return CloneAsync(GitRemoteUrl.Parse(remoteUrl.Trim()), destination, revision, progress, cancellationToken);
    }

    /// <summary>
    /// Clones <paramref name="remote"/> into <paramref name="destination"/>, which must be absent or
    /// empty, and checks out <paramref name="revision"/> when one is given. Git's messages reach
    /// <paramref name="progress"/> redacted; on failure the destination is left as it was found.
    /// </summary>
    public async Task CloneAsync(GitRemoteUrl remote, string destination, string? revision = null, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        GitAvailability git = await GetAvailabilityAsync(cancellationToken);
        if (!git.IsAvailable) throw new InvalidOperationException(git.Detail);
        destination = Path.GetFullPath(destination);
        bool existed = CheckDestination(destination);
        IGitCliRunner runner = _runnerFactory?.Invoke(git.ExecutablePath!) ?? new GitCliRunner(git.ExecutablePath!);
        IProgress<string>? sink = progress is null ? null : new RedactedProgress(remote, progress);
        GitCommandOptions options = GitCommandOptions.Network with { EnvironmentOverrides = remote.GetEnvironment(), UseLiteralPathspecs = false };
        try
        {
            await RunAsync(Environment.CurrentDirectory, ["clone", "--progress", "--", ResolveCloneSource(remote.Url), destination]);
            if (revision is not null) await RunAsync(destination, ["checkout", "--detach", revision]);
        }
        catch
        {
            if (Directory.Exists(destination))
            {
                foreach (FileSystemInfo entry in new DirectoryInfo(destination).EnumerateFileSystemInfos())
                {
                    if (entry is DirectoryInfo directory) directory.Delete(recursive: true);
                    else entry.Delete();
                }

                if (!existed) Directory.Delete(destination);
            }

            throw;
        }

        async Task RunAsync(string workingDirectory, string[] arguments)
        {
            GitCommandResult result = await runner.RunAsync(workingDirectory, arguments, options, cancellationToken);
            foreach (string line in result.Stderr.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)) sink?.Report(line);
            if (result.ExitCode != 0) throw new IOException(remote.RedactDiagnostics(result.Stderr.Trim()));
        }
    }

    /// <summary>
    /// Forwards every message only after the parsed remote has redacted it, so the wrapped sink
    /// never receives the raw text.
    /// </summary>
    private sealed class RedactedProgress(GitRemoteUrl remote, IProgress<string> progress) : IProgress<string>
    {
        public void Report(string value)
        {
            progress.Report(remote.RedactDiagnostics(value));
        }
    }

    /// <summary>
    /// Returns false when nothing exists at the path, and true for an existing, empty,
    /// non-reparse-point directory. A plain file at the path passes Path.Exists but fails
    /// directory.Exists, so it throws.
    /// </summary>
    internal static bool CheckDestination(string destination)
    {
        if (!Path.Exists(destination))
        {
            return false;
        }

        var directory = new DirectoryInfo(destination);
        if (!directory.Exists || (directory.Attributes & FileAttributes.ReparsePoint) != 0
            || directory.EnumerateFileSystemInfos().Any())
        {
            throw new IOException(Strings.HostedGit_DestinationExists);
        }

        return true;
    }

    private static string ResolveCloneSource(string url)
    {
        var colon = url.IndexOf(':');
        var slash = url.IndexOfAny(['/', '\\']);
        // A path is assumed when there is no colon, a slash comes before the first colon, or the
        // string is fully qualified. For example, "a/b:c" has its slash at 1 and its colon at 3,
        // so it becomes a full path, while "host:repo" is returned unchanged.
        if (colon < 0 || (slash >= 0 && slash < colon) || Path.IsPathFullyQualified(url))
        {
            return Path.GetFullPath(url);
        }

        return url;
    }

    /// <summary>
    /// Breadth-first, so shallower files come first; within each directory the names are sorted
    /// case-insensitively. Reparse-point files and directories are skipped, as are dot-prefixed or
    /// hidden directories.
    /// </summary>
    internal static IReadOnlyList<string> FindProjectFiles(string directory, CancellationToken cancellationToken = default)
    {
        var files = new List<string>();
        var queue = new Queue<DirectoryInfo>();
        queue.Enqueue(new DirectoryInfo(directory));
        while (queue.TryDequeue(out var current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            files.AddRange(current.EnumerateFiles()
                .Where(file => file.Extension.Equals(".bep", StringComparison.OrdinalIgnoreCase)
                    && (file.Attributes & FileAttributes.ReparsePoint) == 0)
                .OrderBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .Select(file => file.FullName));
            foreach (var child in current.EnumerateDirectories().OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (!child.Name.StartsWith('.')
                    && (child.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Hidden)) == 0)
                {
                    queue.Enqueue(child);
                }
            }
        }

        return files;
    }
}

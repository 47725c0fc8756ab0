/*
 * Matches local project folders to hosted repositories by reading each folder's git origin. Both
 * public methods run on the thread pool through Task.Run. FindProjectAsync returns the first
 * folder whose origin parses to the requested id. When an API client is present, it also accepts
 * an origin whose id matches and whose address equals the advertised remote.
 * FindProjectRepositoriesAsync maps folders to ids from a supplied summary list, keeping only
 * origins that match that summary's advertised address.
 */
using System.Runtime.CompilerServices;
using Beutl.Api;
using Beutl.Api.Clients;
using Beutl.Configuration;

namespace Beutl.Editor.VersionControl;

internal sealed partial class LocalRepositoryLocator
{
    private readonly GitInstallationLocator _installation;
    /// <summary>
    /// Optional; when null, FindProjectCoreAsync only accepts origins that parse directly to the
    /// expected id.
    /// </summary>
    private readonly BeutlApiApplication? _api;

    public LocalRepositoryLocator(
        GitInstallationLocator installation,
        BeutlApiApplication? api = null)
    {
        _installation = installation;
        _api = api;
    }

    /// <summary>
    /// Builds a locator with no API client, so lookups never fetch advertised addresses.
    /// </summary>
    public LocalRepositoryLocator(VersionControlConfig config)
        : this(new GitInstallationLocator(config))
    {
    }

    public Task<string?> FindProjectAsync(
        string[] paths,
        Guid repositoryId,
        CancellationToken cancellationToken,
        string? revision = null)
        => Task.Run(() => FindProjectCoreAsync(paths, repositoryId, cancellationToken, revision), cancellationToken);

    public Task<Dictionary<string, Guid>> FindProjectRepositoriesAsync(
        string[] paths,
        IReadOnlyList<GitRepositorySummary> repositories,
        CancellationToken cancellationToken)
        => Task.Run(async () =>
        {
            Dictionary<Guid, GitRepositorySummary> summariesById = new();
            foreach (GitRepositorySummary repository in repositories)
            {
                // Ids not in the hyphenated "D" form are skipped, and for duplicate ids the first
                // summary is kept.
                if (Guid.TryParseExact(repository.Id, "D", out Guid repositoryId))
                    summariesById.TryAdd(repositoryId, repository);
            }

            Dictionary<string, Guid> result = new(StringComparer.Ordinal);
            // With no usable ids nothing can match, so no origins are read.
            if (summariesById.Count == 0)
                return result;

            await foreach ((string projectPath, string origin) in ReadOriginsAsync(paths, cancellationToken).ConfigureAwait(false))
            {
                if (!HostedGitRemoteUrl.TryGetRepositoryId(origin, out Guid repositoryId)
                    || !summariesById.TryGetValue(repositoryId, out GitRepositorySummary? repository)
                    || !HostedGitRemoteUrl.TryParseAdvertised(origin, repository, out _))
                {
                    continue;
                }

                // If a folder path is yielded twice, its first matching id wins.
                result.TryAdd(projectPath, repositoryId);
            }

            return result;
        }, cancellationToken);

    private async Task<string?> FindProjectCoreAsync(
        string[] paths,
        Guid repositoryId,
        CancellationToken cancellationToken,
        string? revision)
    {
        // The "D" form is lowercase and hyphenated, and it is compared ordinally with the parsed
        // id string.
        string expectedId = repositoryId.ToString("D");
        // Created lazily and shared across loop iterations, so the advertised repository is
        // requested at most once per call.
        Task<(GitRepositorySummary Repository, bool Authorized)>? repositoryTask = null;

        await foreach ((string projectPath, string origin) in ReadOriginsAsync(paths, cancellationToken, revision).ConfigureAwait(false))
        {
            if (HostedGitRemoteUrl.TryParse(origin, out HostedGitRemoteUrl? parsed)
                && parsed.RepositoryId == expectedId)
            {
                return projectPath;
            }

            if (_api is not null
                && HostedGitRemoteUrl.TryGetRepositoryId(origin, out Guid remoteRepositoryId)
                && remoteRepositoryId == repositoryId)
            {
                // Every later matching origin awaits the same task; the Authorized flag is
                // ignored.
                repositoryTask ??= HostedGitRemoteUrl.GetAdvertisedRepositoryAsync(_api, repositoryId, cancellationToken);
                GitRepositorySummary repository = (await repositoryTask.ConfigureAwait(false)).Repository;
                if (HostedGitRemoteUrl.TryParseAdvertised(origin, repository, out _))
                    return projectPath;
            }
        }

        // Reached when no folder matches, including when paths is empty.
        return null;
    }

    /// <summary>
    /// Yields each folder that is a git working tree with an origin, and its origin URL; with a
    /// revision, only folders whose repository holds that commit.
    /// </summary>
    private async IAsyncEnumerable<(string ProjectPath, string Origin)> ReadOriginsAsync(
        string[] paths,
        [EnumeratorCancellation] CancellationToken cancellationToken,
        string? revision = null)
    {
        GitAvailability git = await _installation.LocateAsync(cancellationToken).ConfigureAwait(false);
        if (!git.IsAvailable)
            yield break;

        var runner = new GitCliRunner(git.ExecutablePath!);
        foreach (string path in paths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(path))
                continue;

            GitCommandResult origin = await runner.RunAsync(
                path, ["config", "--get", "remote.origin.url"], GitCommandOptions.Local, cancellationToken).ConfigureAwait(false);
            if (origin.ExitCode != 0
                || (revision is not null && (await runner.RunAsync(
                    path, ["cat-file", "-e", revision + "^{commit}"], GitCommandOptions.Local, cancellationToken).ConfigureAwait(false)).ExitCode != 0))
            {
                continue;
            }

            yield return (path, origin.Stdout.Trim());
        }
    }
}

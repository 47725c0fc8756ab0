/*
 * Links a project to a hosted repository. It validates the advertised URL and id, then runs the
 * caller's configure callback with a remote URL that carries a desktop token scoped to that
 * repository and owner.
 */
using Beutl.Api.Clients;
using Beutl.Api.Objects;
using Beutl.Api.Services;
using Beutl.Language;

namespace Beutl.Editor.VersionControl;

internal static class HostedGitRepositoryConnection
{
    public static Task ConfigureAsync(
        HostedGitRepositoryService service,
        AuthenticatedUser owner,
        GitRepositorySummary repository,
        Func<GitRemoteUrl, CancellationToken, Task> configure,
        CancellationToken cancellationToken)
    {
        // An invalid advertised URL or mismatched id stops here, before any token is requested.
        if (!HostedGitRemoteUrl.TryGetAdvertisedUrl(repository, out Uri? url, out Guid repositoryId))
            throw new InvalidOperationException(Strings.HostedGit_InvalidRepositoryUrl);

        return service.UseDesktopTokenAsync(repositoryId, owner, async (token, ct) =>
        {
            await configure(new GitRemoteUrl(url, token), ct);
            return false;
        }, cancellationToken);
    }
}

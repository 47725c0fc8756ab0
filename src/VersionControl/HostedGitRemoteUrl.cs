/*
 * Recognizes Git remote URLs of repositories hosted behind the Beutl API and turns them into web
 * dashboard links. TryParse checks a remote against the configured API origin. TryParseAdvertised
 * checks it against the URL a repository summary advertises, and also requires both to name the
 * same repository id. Both go through TryMatchOrigin, which compares scheme, host and port before
 * TryGetRepositoryId checks the path shape. GetRepositoryUri then adds an optional ref query to
 * the dashboard link.
 */
using System.Diagnostics.CodeAnalysis;
using Beutl.Api;

namespace Beutl.Editor.VersionControl;

internal sealed class HostedGitRemoteUrl
{
    /// <summary>
    /// A valid path is this prefix, a 36-character hyphenated GUID and ".git", so 12 + 36 + 4 = 52
    /// characters after trimming.
    /// </summary>
    private const string GitPath = "/api/v3/git/";
    private readonly string _dashboard;

    private HostedGitRemoteUrl(Guid repositoryId, Uri dashboardOrigin)
    {
        RepositoryId = repositoryId.ToString("D");
        _dashboard = dashboardOrigin.GetLeftPart(UriPartial.Authority) + "/dashboard/repositories/" + RepositoryId;
    }

    public string RepositoryId { get; }

    public static bool TryParse(
        string remoteUrl,
        [NotNullWhen(true)] out HostedGitRemoteUrl? hosted) =>
        TryParse(remoteUrl, BeutlApiApplication.BaseUrl, out hosted);

    public static bool TryParse(
        string remoteUrl,
        string baseUrl,
        [NotNullWhen(true)] out HostedGitRemoteUrl? hosted)
    {
        hosted = null;
        // A base URL that is not absolute makes every remote fail to parse.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? expectedOrigin)
            || !TryMatchOrigin(remoteUrl, expectedOrigin, out Guid repositoryId))
        {
            return false;
        }

        hosted = new HostedGitRemoteUrl(repositoryId, expectedOrigin);
        return true;
    }

    internal static bool TryParseAdvertised(
        string remoteUrl,
        Beutl.Api.Clients.GitRepositorySummary? repository,
        [NotNullWhen(true)] out HostedGitRemoteUrl? hosted)
    {
        hosted = null;
        // The remote must name the very repository the summary advertises; a different id on the
        // same host is rejected.
        if (repository is null || !TryGetAdvertisedUrl(repository, out Uri? advertised, out Guid advertisedId)
            || !TryMatchOrigin(remoteUrl, advertised, out Guid remote) || remote != advertisedId)
        {
            return false;
        }

        // Use the Beutl API origin, not the repository URL's origin: clone URLs use a separate git host.
        hosted = new HostedGitRemoteUrl(remote, new Uri(BeutlApiApplication.BaseUrl));
        return true;
    }

    private static bool TryMatchOrigin(string remoteUrl, Uri expectedOrigin, out Guid id)
    {
        id = default;
        return Uri.TryCreate(remoteUrl, UriKind.Absolute, out Uri? remote)
            && string.Equals(expectedOrigin.Scheme, remote.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(expectedOrigin.IdnHost, remote.IdnHost, StringComparison.OrdinalIgnoreCase)
            && expectedOrigin.Port == remote.Port
            && TryGetRepositoryId(remote, out id);
    }

    internal static bool TryGetRepositoryId(Uri uri, out Guid id)
    {
        id = default;
        // Rejects user info before the host, a query, a fragment, non-HTTP schemes and original
        // strings that are not well formed.
        if (uri.Scheme is not "http" and not "https" || !uri.IsWellFormedOriginalString()
            || uri.GetLeftPart(UriPartial.Authority).Contains('@')
            || uri.Query.Length != 0 || uri.Fragment.Length != 0)
        {
            return false;
        }

        // Trailing slashes are trimmed, so a path ending in ".git/" is accepted.
        string path = uri.AbsolutePath.TrimEnd('/');
        return path.Length == GitPath.Length + 36 + ".git".Length
            && path.StartsWith(GitPath, StringComparison.OrdinalIgnoreCase)
            && path.EndsWith(".git", StringComparison.OrdinalIgnoreCase)
            && Guid.TryParseExact(
                path.AsSpan(GitPath.Length, 36),
                "D".AsSpan(),
                out id) && id != Guid.Empty;
    }

    internal static bool TryGetRepositoryId(string? url, out Guid id)
    {
        id = default;
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && TryGetRepositoryId(uri, out id);
    }

    internal static bool TryGetAdvertisedUrl(
        Beutl.Api.Clients.GitRepositorySummary repository,
        [NotNullWhen(true)] out Uri? url,
        out Guid id)
    {
        id = default;
        // The summary's Id must equal the lowercase "D" form exactly, so an uppercase Id fails.
        return Uri.TryCreate(repository.Url, UriKind.Absolute, out url)
            && TryGetRepositoryId(url, out id)
            && string.Equals(id.ToString("D"), repository.Id, StringComparison.Ordinal);
    }

    /// <summary>
    /// Asks the hosted service which remote URL it advertises for the repository; Authorized tells
    /// whether the request was made as a signed-in user.
    /// </summary>
    internal static async Task<(Beutl.Api.Clients.GitRepositorySummary Repository, bool Authorized)> GetAdvertisedRepositoryAsync(
        BeutlApiApplication api,
        Guid repositoryId,
        CancellationToken cancellationToken) =>
        (await api.GetGitRepositoryAsync(repositoryId, cancellationToken).ConfigureAwait(false), api.User is not null);

    /// <summary>
    /// A null or empty ref gives the bare dashboard link, and a ref is escaped, so
    /// "refs/heads/main" becomes "?ref=refs%2Fheads%2Fmain".
    /// </summary>
    public Uri GetRepositoryUri(string refName) =>
        new(string.IsNullOrEmpty(refName)
            ? _dashboard
            : _dashboard + "?ref=" + Uri.EscapeDataString(refName));
}

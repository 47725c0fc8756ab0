/*
 * STAND-IN for the hosted service's client (sign-in, accounts and hosted git repositories), which is
 * a sign-in service and is not rebuilt here. It signs nobody in: User stays null, and a desktop
 * token is a random string that no server accepts. BaseUrl is a setting (BEUTL_API_BASEURL), by
 * default this machine; a repository lookup is a plain GET of JSON from there.
 */
using System.Net.Http.Json;
using Beutl.Api.Clients;
using Beutl.Api.Objects;

namespace Beutl.Api
{
    public sealed class BeutlApiApplication
    {
        private static readonly HttpClient s_http = new();

        public static string BaseUrl { get; set; } =
            Environment.GetEnvironmentVariable("BEUTL_API_BASEURL") ?? "http://localhost:5000";

        public AuthenticatedUser? User => null;

        public async Task<GitRepositorySummary> GetGitRepositoryAsync(Guid id, CancellationToken cancellationToken) =>
            await s_http.GetFromJsonAsync<GitRepositorySummary>(
                new Uri(new Uri(BaseUrl), $"/api/v3/git/repositories/{id:D}"), cancellationToken)
            ?? throw new InvalidOperationException($"The hosted service does not know repository {id:D}.");
    }
}

namespace Beutl.Api.Clients
{
    public sealed record GitRepositorySummary(string Id, string Url);
}

namespace Beutl.Api.Objects
{
    public sealed record AuthenticatedUser(string Name);
}

namespace Beutl.Api.Services
{
    public sealed class HostedGitRepositoryService
    {
        public async Task UseDesktopTokenAsync(
            Guid repositoryId,
            AuthenticatedUser owner,
            Func<string, CancellationToken, Task<bool>> use,
            CancellationToken cancellationToken)
        {
            await use(Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)), cancellationToken);
        }
    }
}

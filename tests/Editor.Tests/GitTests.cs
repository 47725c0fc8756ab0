/*
 * Tests cloning, locating and identifying git repositories by running the real git executable on
 * repositories created under a temporary folder. Git passes a fixed user name and e-mail to each
 * command, so commits work without global configuration, and any nonzero exit fails the test. The
 * clone tests use, as their remote, a bare repository cloned from a working tree holding
 * film/film.bep. EchoingRunner wraps the real runner so that the tests can show that a token
 * appearing in git's output is masked before it is reported as progress.
 */
using System.Diagnostics;
using Beutl.Api;
using Beutl.Configuration;
using Beutl.Editor.VersionControl;

namespace Editor.Tests;

public sealed class GitTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("git-tests").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static void Git(string directory, params string[] arguments)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardError = true, RedirectStandardOutput = true };
        // Each argument goes through ArgumentList and so reaches git as one argument, with no
        // quoting needed.
        foreach (string argument in (string[])["-c", "user.name=t", "-c", "user.email=t@t", .. arguments]) start.ArgumentList.Add(argument);
        using Process process = Process.Start(start)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private string Repository(string name, string? origin = null)
    {
        string path = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
        Git(path, "init", "-q");
        if (origin is not null) Git(path, "remote", "add", "origin", origin);
        return path;
    }

    private string BareRepositoryWithProject()
    {
        string work = Repository("work");
        Directory.CreateDirectory(Path.Combine(work, "film"));
        File.WriteAllText(Path.Combine(work, "film", "film.bep"), "{}");
        Git(work, "add", ".");
        Git(work, "commit", "-q", "-m", "project");
        // The bare clone is made in the root folder, so the remote is _root/remote.git, beside the
        // work tree.
        Git(_root, "clone", "-q", "--bare", work, "remote.git");
        return Path.Combine(_root, "remote.git");
    }

    // Adds the remote's token to what git says, as a remote that echoes credentials would.
    private sealed class EchoingRunner(string executable, string token) : IGitCliRunner
    {
        /// <summary>
        /// The appended line reaches the cloner through Stderr, so any progress it reports must
        /// already show the token as ***.
        /// </summary>
        public async Task<GitCommandResult> RunAsync(string workingDirectory, IReadOnlyList<string> arguments, GitCommandOptions options, CancellationToken cancellationToken)
        {
            GitCommandResult result = await new GitCliRunner(executable).RunAsync(workingDirectory, arguments, options, cancellationToken);
            return result with { Stderr = result.Stderr + "\nremote: token " + token + "\n" };
        }
    }

    [Fact]
    public async Task CloneAsync_LocalBareRepository_GivesItsProjectFile_AndRedactsProgress()
    {
        string bare = BareRepositoryWithProject();
        // The runner factory receives the located git executable, and the URL carries the token
        // that EchoingRunner leaks.
        var cloner = new GitRepositoryCloner(new GitInstallationLocator(new VersionControlConfig()), git => new EchoingRunner(git, "s3cret"));
        string destination = Path.Combine(_root, "clone");
        var messages = new List<string>();

        await cloner.CloneAsync(new GitRemoteUrl(new Uri(bare), "s3cret"), destination, progress: new SyncProgress(messages.Add));

        // The only project file is expected under film/ in the fresh clone.
        Assert.Equal([Path.Combine(destination, "film", "film.bep")], GitRepositoryCloner.FindProjectFiles(destination));
        Assert.Contains("remote: token ***", messages);
        Assert.DoesNotContain(messages, message => message.Contains("s3cret"));
    }

    [Fact]
    public async Task CloneAsync_IntoNonEmptyFolder_IsRefused()
    {
        string bare = BareRepositoryWithProject();
        string destination = Directory.CreateDirectory(Path.Combine(_root, "taken")).FullName;
        File.WriteAllText(Path.Combine(destination, "keep.txt"), "mine");
        var cloner = new GitRepositoryCloner(new GitInstallationLocator(new VersionControlConfig()));

        // The destination already holds keep.txt, so cloning must fail with IOException and leave
        // that file as its only entry.
        await Assert.ThrowsAsync<IOException>(() => cloner.CloneAsync(bare, destination));
        Assert.Equal(["keep.txt"], Directory.GetFileSystemEntries(destination).Select(Path.GetFileName));
    }

    [Fact]
    public async Task FindProjectAsync_ReturnsTheFolderWhoseOriginNamesTheRepository()
    {
        Guid wanted = Guid.NewGuid();
        // Builds the hosted remote URL for a repository id under the API base URL. Only the third
        // repository's origin names the wanted id; the second has a plain local path.
        string Hosted(Guid id) => BeutlApiApplication.BaseUrl.TrimEnd('/') + $"/api/v3/git/{id:D}.git";
        string[] paths =
        [
            Repository("other", Hosted(Guid.NewGuid())),
            Repository("local", "/srv/elsewhere.git"),
            Repository("wanted", Hosted(wanted)),
        ];
        var locator = new LocalRepositoryLocator(new VersionControlConfig());

        Assert.Equal(paths[2], await locator.FindProjectAsync(paths, wanted, CancellationToken.None));
        // An id that no origin names gives null.
        Assert.Null(await locator.FindProjectAsync(paths, Guid.NewGuid(), CancellationToken.None));
    }

    [Fact]
    public void HostedGitRemoteUrl_AcceptsOnlyRemotesUnderTheConfiguredOrigin()
    {
        const string id = "0f8fad5b-d9cb-469f-a165-70867728950e";
        // The remote must share scheme, host and port with the configured origin and end in .git.
        // The id is taken from the path, and the dashboard link percent-encodes the ref name.
        Assert.True(HostedGitRemoteUrl.TryParse($"https://beutl.test/api/v3/git/{id}.git", "https://beutl.test", out HostedGitRemoteUrl? hosted));
        Assert.Equal(id, hosted.RepositoryId);
        Assert.Equal($"https://beutl.test/dashboard/repositories/{id}?ref=refs%2Fheads%2Fmain", hosted.GetRepositoryUri("refs/heads/main").ToString());

        Assert.False(HostedGitRemoteUrl.TryParse($"https://other.test/api/v3/git/{id}.git", "https://beutl.test", out _));
        Assert.False(HostedGitRemoteUrl.TryParse($"https://beutl.test:8443/api/v3/git/{id}.git", "https://beutl.test", out _));
        Assert.False(HostedGitRemoteUrl.TryParse($"https://beutl.test/api/v3/git/{id}", "https://beutl.test", out _));
    }

    [Fact]
    public async Task RepositoryAdoptionRequest_TakesOnlyTheFirstAnswer()
    {
        // The first Respond wins and returns true. A later answer, and a cancellation through an
        // already-cancelled token, leave the completion at true.
        var request = new RepositoryAdoptionRequest(new RepositoryInfo("/work/film"));

        Assert.True(request.Respond(true));
        Assert.False(request.Respond(false));
        request.Cancel(new CancellationToken(true));

        Assert.True(await request.Completion);
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// to a synchronization context, so the message list is complete when CloneAsync returns.
    /// </summary>
    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}

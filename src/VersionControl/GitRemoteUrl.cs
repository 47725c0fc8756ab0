/*
 * A git remote as the user or the hosted service gave it: a URL, an scp-like "host:path" or a local
 * path, with an optional access token that is sent as an HTTP header and never written into the
 * URL. Anything git prints about the remote is passed through RedactDiagnostics before it is shown.
 */
using Beutl.Language;

namespace Beutl.Editor.VersionControl;

internal sealed class GitRemoteUrl
{
    private const string Redacted = "***";

    public GitRemoteUrl(Uri url, string? token = null)
        : this(url.IsFile ? url.LocalPath : url.AbsoluteUri, token)
    {
    }

    private GitRemoteUrl(string url, string? token)
    {
        Url = url;
        Token = token;
    }

    public string Url { get; }

    public string? Token { get; }

    public static GitRemoteUrl Parse(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.Any(char.IsControl))
            throw new FormatException(Strings.HostedGit_InvalidRepositoryUrl);
        return new GitRemoteUrl(url, null);
    }

    /// <summary>Git settings for one run that send the token, if any, with each HTTP request.</summary>
    public IReadOnlyDictionary<string, string>? GetEnvironment() => Token is null
        ? null
        : new Dictionary<string, string>
        {
            ["GIT_CONFIG_COUNT"] = "1",
            ["GIT_CONFIG_KEY_0"] = "http.extraHeader",
            ["GIT_CONFIG_VALUE_0"] = "Authorization: Bearer " + Token,
        };

    /// <summary>Hides the token and any user information of the URL in text that git wrote.</summary>
    public string RedactDiagnostics(string text)
    {
        if (!string.IsNullOrEmpty(Token)) text = text.Replace(Token, Redacted, StringComparison.Ordinal);
        if (Uri.TryCreate(Url, UriKind.Absolute, out Uri? uri) && uri.UserInfo.Length != 0)
        {
            text = text.Replace(uri.UserInfo, Redacted, StringComparison.Ordinal)
                .Replace(Uri.UnescapeDataString(uri.UserInfo), Redacted, StringComparison.Ordinal);
        }

        return text;
    }
}

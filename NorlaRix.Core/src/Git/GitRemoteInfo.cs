using System.Text.RegularExpressions;

namespace NorlaRix.Core.Git;

/// <summary>A repository's remote origin, broken down so a caller can display it and read it back.</summary>
public sealed record GitRemoteInfo(string Url, string Host, string? Owner, string Name)
{
    private static readonly Regex ScpLike = new(@"^(?:(?<user>[\w.-]+)@)?(?<host>[\w.-]+):(?<path>.+?)/?$", RegexOptions.Compiled);

    /// <summary>Whether the remote is fetched over HTTP(S) rather than SSH.</summary>
    public bool IsHttps =>
        Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        Url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Parses a git remote URL in either form &#8212; an SCP-like <c>git@host:owner/repo.git</c>, or an absolute <c>ssh://</c>, <c>https://</c> or <c>git://</c> one. Returns <c>null</c> on a blank or unrecognisable input, or when not even a repository name fits.</summary>
    public static GitRemoteInfo? Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var url = raw.Trim();

        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme is "https" or "http" or "ssh" or "git")
        {
            var (owner, name) = SplitPath(uri.AbsolutePath.Trim('/'));
            return name.Length == 0 ? null : new GitRemoteInfo(url, uri.Host, owner, name);
        }

        var match = ScpLike.Match(url);
        if (match.Success && url.Contains(':') && !url.Contains("://"))
        {
            var (owner, name) = SplitPath(match.Groups["path"].Value);
            return name.Length == 0 ? null : new GitRemoteInfo(url, match.Groups["host"].Value, owner, name);
        }

        return null;
    }

    /// <summary>Splits a remote path into its owner (or <c>null</c> when there isn't one) and repository name, with any trailing <c>.git</c> dropped.</summary>
    private static (string? Owner, string Name) SplitPath(string path)
    {
        var trimmed = path.TrimEnd('/');
        // Only one suffix is dropped, in any case, so "repo.GIT" becomes "repo".
        if (trimmed.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            trimmed = trimmed[..^4];

        var segments = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) return (null, string.Empty);

        // Only the last two segments count, so "group/sub/repo" gives owner "sub" and name "repo";
        // a single segment gives no owner.
        return (segments.Length >= 2 ? segments[^2] : null, segments[^1]);
    }
}

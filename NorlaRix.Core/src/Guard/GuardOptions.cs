using NorlaRix.Core.Common;

namespace NorlaRix.Core.Guard;

/// <summary>The hook's command line: <c>--repo &lt;path&gt; --state &lt;dir&gt;</c>.</summary>
public sealed record GuardOptions(string? RepoPath, string? StateDirectory)
{
    /// <summary>The repository's index file; null when no repository was named or it has no index yet.</summary>
    public string? IndexPath { get; init; } = RepoPath is { Length: > 0 } repo
        && AppPaths.IndexFileForRepository(repo) is var index && File.Exists(index) ? index : null;

    public static GuardOptions Parse(string[] args)
    {
        string? Value(string flag)
        {
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        }

        return new GuardOptions(Value("--repo"), Value("--state"));
    }
}

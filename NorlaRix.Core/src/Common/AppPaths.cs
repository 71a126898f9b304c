using System.Security.Cryptography;
using System.Text;

namespace NorlaRix.Core.Common;

/// <summary>
/// Per-repository on-disk homes under %LocalAppData%\NorlaRix\, mirroring the VS Code
/// extension's globalStorage layout ("indexes/&lt;hash&gt;.db").
/// </summary>
public static class AppPaths {
    /// <summary>
    /// Every root below hangs off DataRoot, so moving it relocates all per-repository storage
    /// together.
    /// </summary>
    public static string DataRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorlaRix");

    public static string IndexRoot { get; } = Path.Combine(DataRoot, "indexes");

    public static string RepoCacheRoot { get; } = Path.Combine(DataRoot, "repos");

    public static string DemoRoot { get; } = Path.Combine(DataRoot, "demo");

    /// <summary>Where review-worktree checkouts are materialized.</summary>
    public static string WorktreeRoot { get; } = Path.Combine(DataRoot, "worktrees");

    /// <summary>Base-side index cache for diff-aware indexing for diff semantics.</summary>
    public static string DiffIndexRoot { get; } = Path.Combine(IndexRoot, "diff");

    /// <summary>Live GUI sessions: this app registers itself here while running so the --git
    /// launch path can hand review requests over (doc/launching.md "Reuse a running instance").</summary>
    public static string SessionRoot { get; } = Path.Combine(DataRoot, "sessions");

    /// <summary>
    /// The same repository always maps to the same file because RepoHash normalizes the path before
    /// hashing.
    /// </summary>
    public static string IndexFileForRepository(string repositoryPath) =>
        Path.Combine(IndexRoot, RepoHash(repositoryPath) + ".db");

    /// <summary>A per-repository + per-tip-commit index file name.</summary>
    public static string BranchIndexFileFor(string repositoryPath, string tipHash) {
        // The tip hash is cut to 12 lowercase characters; a shorter hash is kept whole, and an
        // empty one gives a name ending in "-.db".
        string short12 = string.IsNullOrEmpty(tipHash) ? string.Empty : tipHash.Length <= 12 ? tipHash.ToLowerInvariant() : tipHash[..12].ToLowerInvariant();
        return Path.Combine(IndexRoot, RepoHash(repositoryPath) + "-" + short12 + ".db");
    }

    /// <summary>
    /// Matches the start of every name BranchIndexFileFor produces for this repository, so branch
    /// index files can be found by prefix.
    /// </summary>
    public static string BranchIndexPrefixFor(string repositoryPath) => RepoHash(repositoryPath) + "-";

    public static string LogRoot { get; } = Path.Combine(DataRoot, "logs");

    /// <summary>Where the container override's per-repository sidecar lives (doc/semantic-facts.md).</summary>
    public static string ContainerOverrideRoot { get; } = Path.Combine(DataRoot, "containers");

    public static string ContainerOverrideFileFor(string repositoryPath) =>
        Path.Combine(ContainerOverrideRoot, RepoHash(repositoryPath) + ".json");

    /// <summary>
    /// Where a repository's accepted semantic facts live (doc/semantic-facts.md): an explicit
    /// per-repository snapshot file written by the Binding Tool, mirroring the
    /// <see cref="ContainerOverrideFileFor"/> precedent. Distinct from the extractor work-dir
    /// output (which the Binding Tool first humanizes captured types from before accepting).
    /// </summary>
    public static string SemanticRoot { get; } = Path.Combine(DataRoot, "semantic");

    /// <summary>
    /// A neutral cwd for the one-shot relaunch spawn, deliberately outside every indexed
    /// repository so nothing can attach to it as an ambient repo (see relaunch.md).
    /// </summary>
    public static string NeutralWorkingDirectory { get; } = Path.Combine(DataRoot, "neutral");

    public static string AdviceRoot { get; } = Path.Combine(DataRoot, "advice");

    /// <summary>The per-repository ingredients file the gitbase-advice start-of-session hook renders from.</summary>
    public static string AdviceFileFor(string repositoryPath) =>
        Path.Combine(AdviceRoot, RepoHash(repositoryPath) + ".json");

    public static string SemanticFileFor(string repositoryPath) =>
        Path.Combine(SemanticRoot, RepoHash(repositoryPath) + ".json");

    private static string RepoHash(string repositoryPath) {
        // The first 16 hex characters of the SHA-1, i.e. 64 bits of the digest; normalizing first
        // means differently spelled paths to one repository share a hash.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(PathPolicy.Normalize(repositoryPath)))).Substring(0, 16);
    }
}

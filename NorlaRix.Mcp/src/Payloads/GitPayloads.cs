using NorlaRix.Core.Git;

namespace NorlaRix.Mcp.Payloads;

/// <summary>Payloads for the read-only git intelligence tools.</summary>
internal static class GitPayloads
{
    /// <summary>
    /// Only the short hash is sent, keeping each commit row compact.
    /// </summary>
    internal static object CommitDto(GitCommit c) => new { hash = c.ShortHash, author = c.Author, date = c.Date, message = c.Message };
}

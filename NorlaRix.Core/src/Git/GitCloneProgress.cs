namespace NorlaRix.Core.Git;

/// <summary>A clone-stage update: either a coarse phase with an optional host and repository name, or a raw line straight from <c>git</c>'s own output, so callers can show genuine activity instead of silence. The consumer turns this into human text.</summary>
public sealed record GitCloneProgress(GitCloneStage Stage, string? Host = null, string? Repository = null, string? Line = null)
{
    /// <summary>A raw progress line reported by <c>git</c> itself.</summary>
    public static GitCloneProgress Output(string line) => new(GitCloneStage.GitOutput, Line: line);
}

using NorlaRix.Core.CallGraph;
using NorlaRix.Core.Git;

namespace NorlaRix.Core.Workspace;

/// <summary>The project at a glance: its counts, its languages, its recent history and its call graph.</summary>
public sealed class ProjectOverview
{
    public int Files { get; init; }
    public int Symbols { get; init; }
    public int References { get; init; }
    public IReadOnlyList<LanguageStat> Languages { get; init; } = [];
    public GitRepoSummary? Git { get; set; }
    public CallGraphStats? CallStats { get; set; }
}

/// <summary>One language's part of the project; <see cref="Share"/> is its fraction of all files.</summary>
public sealed record LanguageStat
{
    public required string Language { get; init; }
    public int Files { get; init; }
    public int Symbols { get; init; }
    public double Share { get; init; }
}

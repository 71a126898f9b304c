using System.IO;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// A state declared in project configuration — a Hibernate capitalization or
/// work data type, a Gradle source set — that no source code defines: it is
/// contributed to a library's model at build time. Recording these lets entity
/// analysis say a type is produced by the build rather than report it missing.
/// </summary>
public sealed record StateArtifact(
    string Kind,
    string Name,
    string Library,
    string File)
{
    /// <summary>The state declarations this one depends on (a source set's classpath).</summary>
    public IReadOnlyList<string> DependsOn { get; init; } = [];

    /// <summary>
    /// A null or empty Library drops the parenthesised suffix rather than printing empty brackets.
    /// For example, Kind "sourceSet" and Name "main" give "sourceSet main" with no library, and
    /// "sourceSet main (gradle)" with Library "gradle". DependsOn never appears in this text.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Library)
        ? $"{Kind} {Name}"
        : $"{Kind} {Name} ({Library})";
}

/// <summary>A surface's identity together with the confidence and grounds of that identity.</summary>
public sealed record SurfaceEvidence(ProjectSurface Surface, Confidence Confidence, IReadOnlyList<string> Reasons);

/// <summary>
/// One technology a project uses, established by an adapter's own evidence: a
/// database its connection strings name, a broker its manifest declares, and
/// the conventional port when the evidence did not state one.
/// </summary>
public sealed record TechnologyFact(
    ProjectSurface Surface,
    string Name,
    TechnologyRole Role,
    Confidence Confidence,
    string Evidence,
    string? Host = null,
    int? Port = null)
{
    /// <summary>The address the project reaches it at, when one is stated.</summary>
    public string? Address => Host is null ? null : Port is { } port ? $"{Host}:{port}" : Host;
}

using System.Collections.Generic;
using NorlaRix.Core.Git;

namespace NorlaRix.Core.Files;

/// <summary>
/// Everything known about one project file: its language, symbol counts, its dependency
/// links, and a bounded sample of where the relations happen.
/// </summary>
/// <param name="RelativePath">Path relative to the project root.</param>
/// <param name="AbsolutePath">Absolute path of the file.</param>
/// <param name="Name">The file's display name.</param>
/// <param name="Language">The file's language tag; empty when the language is unknown.</param>
/// <param name="Lines">Line count.</param>
/// <param name="Symbols">Number of symbols in this file.</param>
/// <param name="Classes">Number of class-like symbols in this file.</param>
/// <param name="Functions">Number of function symbols in this file.</param>
/// <param name="Properties">Number of property symbols in this file.</param>
/// <param name="Fields">Number of field symbols in this file.</param>
/// <param name="Dependencies">Files this one depends on.</param>
/// <param name="Dependents">Files that depend on this one.</param>
/// <param name="Sites">A bounded sample of where the relations happen.</param>
/// <param name="SitesTruncated">True when more sites exist than were sampled.</param>
/// <param name="Git">Git history data for this file.</param>
public sealed record FileDetails
{
    public required string RelativePath { get; init; }
    public required string AbsolutePath { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Empty rather than null when the language is unknown, so callers can compare or show it
    /// without a null check.
    /// </summary>
    public string Language { get; init; } = string.Empty;
    public int Lines { get; init; }
    public int Symbols { get; init; }
    public int Classes { get; init; }
    public int Functions { get; init; }
    public int Properties { get; init; }
    public int Fields { get; init; }
    /// <summary>
    /// These lists default to empty, never null, when the builder leaves them unset.
    /// </summary>
    public IReadOnlyList<FileLink> Dependencies { get; init; } = [];
    public IReadOnlyList<FileLink> Dependents { get; init; } = [];
    public IReadOnlyList<RelationSite> Sites { get; init; } = [];
    /// <summary>
    /// Sites alone cannot show that more relation sites exist; this flag is the only sign the full
    /// set was larger.
    /// </summary>
    public bool SitesTruncated { get; init; }
    /// <summary>
    /// Neither required nor initialized, so an object initializer that skips it leaves the type's
    /// default here.
    /// </summary>
    public GitFileHistory Git { get; init; }
}

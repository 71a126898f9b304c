using System.Collections.Generic;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Files;

/// <summary>
/// Dependencies, dependents, and the role a project file plays, for one file — the payload
/// behind the UI's relationship display.
/// </summary>
/// <param name="File">The file the query was scoped to.</param>
/// <param name="Role">The role of the file.</param>
/// <param name="Dependencies">Files this one depends on.</param>
/// <param name="Dependents">Files that depend on this one.</param>
/// <param name="Sites">A bounded sample of where the relations happen.</param>
/// <param name="SitesTruncated">True when more relation sites exist than were sampled.</param>
public sealed record FileRelationships
{
    public required string File { get; init; }
    /// <summary>
    /// Left at the enum's zero value when not set.
    /// </summary>
    public SymbolRole Role { get; init; }
    /// <summary>
    /// Declared before Dependencies, the reverse of FileDetails. System.Text.Json writes properties
    /// in declaration order, so the two payloads list these keys differently.
    /// </summary>
    public IReadOnlyList<FileLink> Dependents { get; init; } = [];
    public IReadOnlyList<FileLink> Dependencies { get; init; } = [];
    public IReadOnlyList<RelationSite> Sites { get; init; } = [];
    public bool SitesTruncated { get; init; }
}

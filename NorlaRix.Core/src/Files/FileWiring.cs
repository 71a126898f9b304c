using NorlaRix.Core.Files.Paths;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;
using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Files;

/// <summary>
/// The file -> file dependencies of an indexed project together with the sites that evidence them,
/// so the Files view can expand a dependency to show exactly where the link comes from.
/// </summary>
public sealed record FileWiring
{
    /// <summary>The empty <see cref="FileWiring"/>.</summary>
    public static readonly FileWiring Empty = new()
    {
        Dependencies = System.Array.Empty<FileDependency>(),
        Sites        = System.Array.Empty<RelationSite>(),
        RefusedCrossApp = System.Array.Empty<(string From, string To)>(),
    };

    /// <summary>
    /// This holds the file -&gt; file dependencies. Every list defaults to empty, so a FileWiring
    /// built with only Dependencies carries no sites, no refused pairs and SitesTruncated false,
    /// the same as Empty.
    /// </summary>
    public IReadOnlyList<FileDependency> Dependencies { get; init; } =
        System.Array.Empty<FileDependency>();

    /// <summary>The evidencing sites, so a file's detail can list them directly.</summary>
    public IReadOnlyList<RelationSite> Sites { get; init; } =
        System.Array.Empty<RelationSite>();

    /// <summary>True when <see cref="Sites"/> was cut at a cap, so a file's list is partial.</summary>
    public bool SitesTruncated { get; init; }

    /// <summary>
    /// File pairs whose link was refused as cross-application, each a <c>(From, To)</c> of the files it
    /// names. Empty when none was refused.
    /// </summary>
    public IReadOnlyList<(string From, string To)> RefusedCrossApp { get; init; } =
        System.Array.Empty<(string From, string To)>();
}

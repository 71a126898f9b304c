using NorlaRix.Core.Files.Paths;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;
using System.Collections.Generic;
using System.Linq;

namespace NorlaRix.Core.Files;

/// <summary>
/// One resolved file -> file connection as seen from a given file, with the symbols that led there.
/// Built from the dependencies produced by <see cref="FileDependencyBuilder"/>.
/// </summary>
public sealed record FileLink
{
    /// <summary>The other file (the target for a dependency, the source for a dependent), path-relative to root.</summary>
    public required string File { get; init; }

    /// <summary>The summed weight of the dependencies grouped into this link.</summary>
    public int Weight { get; init; }

    /// <summary>The distinct symbols that carry the connection (at most a handful).</summary>
    public IReadOnlyList<string> Via { get; init; } = System.Array.Empty<string>();

    /// <summary>The other file's role, classified by the configured role map.</summary>
    public SymbolRole Role { get; init; }
}

using System.Threading.Tasks;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Files;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Mcp.Session;

/// <summary>
/// One prepared repository. Everything here is derived from the symbol index, so it is computed once
/// and reused; <see cref="Refreshing"/> tracks the background refresh of the index.
/// </summary>
internal sealed class RepoSession(string fullPath, ISymbolStore store)
{
    internal string FullPath { get; } = fullPath;
    internal ISymbolStore Store { get; } = store;

    /// <summary>The in-flight background refresh, if any.</summary>
    internal Task? Refreshing { get; set; }

    /// <summary>
    /// Null until first built. InvalidateDerived sets it back to null, so a null value means it
    /// must be rebuilt from the current index.
    /// </summary>
    internal RoleMap? Roles { get; set; }
    internal RelationshipGraph? FileGraph { get; set; }
    internal FileWiring? Wiring { get; set; }

    /// <summary>
    /// Drop everything built from the index — called after a re-index, so that <see cref="Roles"/>,
    /// <see cref="FileGraph"/> and <see cref="Wiring"/> are rebuilt from the refreshed index rather than
    /// keeping the old answer.
    /// </summary>
    internal void InvalidateDerived()
    {
        // All three are cleared together because each comes from the same index. Keeping one would
        // mix old and new answers.
        Roles = null;
        FileGraph = null;
        Wiring = null;
    }
}

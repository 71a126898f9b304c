using NorlaRix.Core.Files;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Abstractions;

/// <summary>
/// Project files as a tree plus a per-file relationship view.
/// Read-only over the symbol store: the file tree, one file's relationships,
/// and the neighborhood of a file.
/// </summary>
public interface IFileGraphService
{
    /// <summary>
    /// Depth and subtree limit how much of the tree is returned.
    /// </summary>
    ProjectFileTree GetTree(ISymbolStore store, RoleMap? roles = null, int depth = 0, string? subtree = null);
    /// <summary>
    /// Stack, roles and wiring are optional inputs that add to the relationships found.
    /// </summary>
    FileRelationships GetFileRelationships(ISymbolStore store, string filePath, StackReport? stack = null, RoleMap? roles = null, FileWiring? wiring = null);
    /// <summary>
    /// Graph of the files around the given file.
    /// </summary>
    RelationshipGraph GetFileNeighborhood(ISymbolStore store, string filePath, RoleMap? roles = null, StackReport? stack = null, FileWiring? wiring = null);
}

/*
 * Declares graph and role queries that each take the ISymbolStore to read as an argument, rather
 * than holding one. GetRoles yields a RoleMap that GetNeighborhood accepts back as an optional
 * input.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Abstractions;

public interface IRelationshipService
{
    RelationshipGraph GetNeighborhood(ISymbolStore store, CodeSymbol symbol, RoleMap? roles = null);
    RoleMap GetRoles(ISymbolStore store, StackReport? stack = null);
    RelationshipGraph GetProjectGraph(ISymbolStore store, ProjectGraphScope scope, StackReport? stack = null);
    RelationshipGraph GetFileArchitecture(ISymbolStore store, string filePath, StackReport? stack = null);
    IReadOnlyList<CodeSymbol> FindImplementations(ISymbolStore store, string typeName);
}

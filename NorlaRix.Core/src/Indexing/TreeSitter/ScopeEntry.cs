namespace NorlaRix.Core.Indexing.TreeSitter;

/// <summary>
/// A naming scope on the path from a definition up to its file: a namespace, a type, anything that wraps a member.
/// </summary>
internal readonly record struct ScopeEntry(string Name, Models.SymbolKind Kind);

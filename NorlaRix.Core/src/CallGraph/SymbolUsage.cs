using NorlaRix.Core.Models;

namespace NorlaRix.Core.CallGraph;

/// <summary>
/// Represents all usages (call graph) for a specific symbol.
/// </summary>
public sealed record SymbolUsage
{
    /// <summary>The symbol for which usages were computed.</summary>
    public required CodeSymbol Symbol { get; init; }

    /// <summary>
    /// Symbols that call this symbol (who uses this).
    /// </summary>
    public IReadOnlyList<CallSite> Callers { get; init; } = [];

    /// <summary>
    /// Symbols that this symbol calls (what this symbol uses).
    /// </summary>
    public IReadOnlyList<CallSite> Callees { get; init; } = [];
}

/// <summary>
/// Represents a single call site with context information.
/// </summary>
public sealed record CallSite
{
    /// <summary>Full qualified name of the caller/callee symbol.</summary>
    public string? SymbolFullName { get; init; }

    /// <summary>Simple name of the symbol (function/method name).</summary>
    public required string Name { get; init; }

    /// <summary>Path of the file containing the call.</summary>
    public required string FilePath { get; init; }

    /// <summary>Line number of the call.</summary>
    public required int Line { get; init; }

    /// <summary>Small code snippet around the call (optional).</summary>
    public string Snippet { get; init; } = string.Empty;

    /// <summary>
    /// True if this is an ambiguous call (multiple possible targets).
    /// </summary>
    public bool IsAmbiguous { get; init; }

    /// <summary>
    /// Conditions active at this call site.
    /// Empty for unconditional calls.
    /// </summary>
    public IReadOnlyList<CallCondition> Conditions { get; init; } = [];
}

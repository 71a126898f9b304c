using NorlaRix.Core.CallGraph;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Core.Abstractions;

/// <summary>
/// Builds a function-level call graph from an indexed ISymbolStore,
/// reports symbol usage and graph statistics, and finds pivot functions.
/// </summary>
public interface ICallGraphService
{
    /// <summary>
    /// Builds the graph from whatever the store already holds, so index the repository first.
    /// </summary>
    CallGraph.CallGraph Build(ISymbolStore store);
    SymbolUsage GetUsage(CallGraph.CallGraph graph, CodeSymbol symbol);
    CallGraphStats ComputeStats(CallGraph.CallGraph graph);
    /// <summary>
    /// Returns at most limit pivots; roles and the file graph are optional extra inputs.
    /// </summary>
    PivotReport FindPivots(CallGraph.CallGraph graph, int limit = 25, RoleMap? roles = null, RelationshipGraph? fileGraph = null);
}

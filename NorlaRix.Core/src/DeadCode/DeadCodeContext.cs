using NorlaRix.Core.CallGraph;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Core.DeadCode;

/// <summary>
/// Inputs the detector consumes. Bundled as a record so callers can hand
/// the same context to multiple detector runs without re-querying the
/// persistence layer (the underlying call graph + role map are expensive
/// to enumerate).
/// </summary>
public sealed record DeadCodeContext
{
    /// <summary>The call graph for the workspace.</summary>
    public CallGraph.CallGraph? Calls { get; init; }

    /// <summary>The classifier output's role map.</summary>
    public RoleMap Roles { get; init; } = RoleMap.Empty;

    /// <summary>Shared empty context — safe to reuse for tests.</summary>
    public static readonly DeadCodeContext Empty = new();
}

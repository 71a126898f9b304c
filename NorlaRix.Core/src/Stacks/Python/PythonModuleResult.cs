using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python;

/// <summary>What one contribution module yields for one module. Nest the trusted groups
/// in the anchored surface bucket; nests the rows in the structured collections. A module
/// reports its own file nowhere: the walk already holds the path to name and test-gate it.</summary>
internal sealed class PythonModuleResult
{
    /// <summary>
    /// Shared per-module bucket; writing here lets citations seat through the same per-family
    /// ordering the other stacks use.
    /// </summary>
    public SurfaceAccumulator Surfaces { get; } = new SurfaceAccumulator();
    public List<Endpoint> Endpoints { get; } = [];
    public List<Endpoint> Consumed { get; } = [];
    public List<MiddlewareInfo> Middleware { get; } = [];
    public List<DataEntity> Entities { get; } = [];
    /// <summary>Names this module seated some other way — a class-based view got its
    /// eight HTTP methods, so the rows it emits for those same methods are the same
    /// verbs seated twice, once judged and once merely spelled.</summary>
    public List<string> DispatchedNames { get; } = [];
}

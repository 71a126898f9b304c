namespace NorlaRix.Core.Stacks.Scala;

/// <summary>
/// Per-module deep-analysis result: surfaces, endpoints, consumed calls,
/// tracked middleware, detected entities, and entry points.
/// </summary>
internal sealed class ScalaModuleResult
{
    /// <summary>
    /// All collections are created empty and exposed read-only; callers add to them but cannot
    /// replace them.
    /// </summary>
    public SurfaceAccumulator Surfaces { get; } = new();
    public List<Endpoint> Endpoints { get; } = new();
    /// <summary>
    /// Consumed holds calls the module makes, kept apart from Endpoints, which it serves.
    /// </summary>
    public List<Endpoint> Consumed { get; } = new();
    public List<MiddlewareInfo> Middleware { get; } = new();
    public List<DataEntity> Entities { get; } = new();
    public List<EntryPoint> EntryPoints { get; } = new();
}

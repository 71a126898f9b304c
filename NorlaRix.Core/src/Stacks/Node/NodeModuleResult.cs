namespace NorlaRix.Core.Stacks.Node;

/// <summary>The one blackboard every module above reads and writes — the STATIC facts of a Node
/// repo. Only <see cref="Surfaces"/> mints a <see cref="ProjectSurface"/>.</summary>
internal sealed class NodeModuleResult
{
    /// <summary>
    /// Facts pile up across every matched pass in run order; nothing here removes or deduplicates
    /// entries.
    /// </summary>
    public SurfaceAccumulator Surfaces { get; } = new();
    public List<Endpoint> Endpoints { get; } = new();
    public List<Endpoint> Consumed { get; } = new();
    public List<MiddlewareInfo> Middleware { get; } = new();
    public List<DataEntity> Entities { get; } = new();
    public List<PageRoute> PageRoutes { get; } = new();
    public List<StateArtifact> State { get; } = new();
    public List<ComponentAlias> Aliases { get; } = new();
    public List<TemplatePairing> TemplatePairings { get; } = new();
}

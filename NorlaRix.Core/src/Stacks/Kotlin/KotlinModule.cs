using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Kotlin;

internal sealed class KotlinModuleResult
{
    public SurfaceAccumulator Surfaces { get; } = new();
    public List<Endpoint> Endpoints { get; } = [];
    public List<Endpoint> Consumed { get; } = [];
    public List<DataEntity> Entities { get; } = [];
    public List<PageRoute> PageRoutes { get; } = [];
}

internal interface IKotlinModule
{
    /// <summary>
    /// Matches must be checked before Contribute; the detector only calls Contribute on modules
    /// that match.
    /// </summary>
    bool Matches(KotlinContext ctx);
    void Contribute(KotlinContext ctx, KotlinModuleResult result);

    /// <summary>Annotations / base types this module already judges.</summary>
    IReadOnlyCollection<string> DispatchedMarkers => [];

    /// <summary>Plumbing contributions (DI, auth, external clients).</summary>
    InfraSeams Seams => InfraSeams.None;

    /// <summary>Framework-lifecycle entries — reachability roots.</summary>
    FrameworkEntryPoints EntryPoints => FrameworkEntryPoints.None;
}

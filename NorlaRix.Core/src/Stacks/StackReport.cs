using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks.Containers;

namespace NorlaRix.Core.Stacks;

/// <summary>
/// Every fact mined about the stacks a project is built on:
///
/// <list type="bullet">
///   <item><b>Detection</b> — <see cref="Language"/>, <see cref="Frameworks"/>,
///         <see cref="Surfaces"/>, <see cref="Evidence"/>.</item>
///   <item><b>Contract</b> — <see cref="Endpoints"/> / <see cref="ConsumedEndpoints"/> and
///         <see cref="PageRoutes"/>.</item>
///   <item><b>Internal anatomy</b> — <see cref="Middleware"/>, <see cref="Entities"/> and the
///         other structural facts.</item>
///   <item><b>Execution boundaries</b> — <see cref="Containers"/>.</item>
/// </list>
/// </summary>
public sealed record StackReport(
    string Language,
    IReadOnlyList<string> Frameworks,
    ProjectSurface Surfaces,
    IReadOnlyList<SurfaceEvidence> Evidence,
    IReadOnlyList<Endpoint> Endpoints,
    IReadOnlyList<Endpoint> ConsumedEndpoints)
{
    // Every fact beyond the six positional parameters defaults to empty, so a construction site
    // that does not set them carries none, and `Deconstruct` covers only the positional ones.
    /// <summary>MVC controller action → view routes.</summary>
    public IReadOnlyList<PageRoute> PageRoutes { get; init; } = Array.Empty<PageRoute>();

    /// <summary>The request dispatch chain.</summary>
    public IReadOnlyList<MiddlewareInfo> Middleware { get; init; } = Array.Empty<MiddlewareInfo>();

    /// <summary>Domain types.</summary>
    public IReadOnlyList<DataEntity> Entities { get; init; } = Array.Empty<DataEntity>();

    /// <summary>Consumed technologies.</summary>
    public IReadOnlyList<TechnologyFact> Technologies { get; init; } = Array.Empty<TechnologyFact>();

    /// <summary>Where execution actually begins.</summary>
    public IReadOnlyList<EntryPoint> EntryPoints { get; init; } = Array.Empty<EntryPoint>();

    /// <summary>Stores, caches, message buses, and queues.</summary>
    public IReadOnlyList<StateArtifact> StateArtifacts { get; init; } = Array.Empty<StateArtifact>();

    /// <summary>Consumer-defined component tags resolved to their definition.</summary>
    public IReadOnlyList<ComponentAlias> ComponentAliases { get; init; } = Array.Empty<ComponentAlias>();

    /// <summary>Component markers dispatched through a registry rather than by tag.</summary>
    public IReadOnlyList<string> DispatchedMarkers { get; init; } = Array.Empty<string>();

    /// <summary>File-role conventions.</summary>
    public IReadOnlyList<FileRoleRule> RoleFiles { get; init; } = Array.Empty<FileRoleRule>();

    /// <summary>Names whose dispatch makes a file part of the application.</summary>
    public IReadOnlyList<string> DispatchedNames { get; init; } = Array.Empty<string>();

    /// <summary>The content model, when the host declares one.</summary>
    public CmsArtifact? Cms { get; init; }

    /// <summary>Consumer component ⇄ its linked view.</summary>
    public IReadOnlyList<TemplatePairing> TemplatePairings { get; init; } = Array.Empty<TemplatePairing>();

    /// <summary>Language-neutral architecture containers.</summary>
    public IReadOnlyList<Container> Containers { get; init; } = Array.Empty<Container>();

    /// <summary>An analysis of a folder with no recognized stack.</summary>
    public static readonly StackReport Empty =
        new(string.Empty, Array.Empty<string>(), ProjectSurface.None,
            Array.Empty<SurfaceEvidence>(), Array.Empty<Endpoint>(), Array.Empty<Endpoint>());

    /// <summary>Whether nothing was recognized.</summary>
    public bool IsEmpty => string.IsNullOrEmpty(Language);
}

/// <summary>A consumer-defined component tag and the file that defines it.</summary>
public sealed record ComponentAlias(string Alias, string File);

/// <summary>A component file and the template file it is linked to.</summary>
public sealed record TemplatePairing(string ComponentFile, string TemplateFile);

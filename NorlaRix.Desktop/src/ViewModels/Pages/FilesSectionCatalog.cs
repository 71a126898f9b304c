/*
 * Keeps the Files page's eight sections as a fixed, ordered list of descriptors. Each descriptor
 * pairs display text, an icon class and a tag with two functions over a StackReport: one returns
 * the section's item count, the other maps those items to SurfaceRowViewModel rows and passes a
 * root value through to the row factories. The integrations section applies the same
 * classified-surface filter in its count and its rows, so the two agree. It ignores the root
 * value, and it is the only section that sets CountsTowardAttribution to false. Entity rows get
 * their subtitle from EntityDetail.
 */
using System.Collections.Generic;
using System.Linq;
using NorlaRix.Core.Stacks;
using NorlaRix.Core.Models;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Files sections, one <see cref="FilesSectionDescriptor"/> each. Every descriptor only reads a
/// <see cref="StackReport"/> to count its items and to build its rows.
/// </summary>
public static class FilesSectionCatalog
{
    /// <summary>Every Files surface, in render order.</summary>
    public static IReadOnlyList<FilesSectionDescriptor> Surfaces { get; } =
    [
        new("endpoints", "Exposed endpoints", "Endpoints", "HTTP routes this app serves", "fa-solid fa-network-wired",
            "infra:api",
            s => s.Endpoints.Count,
            (s, root) => s.Endpoints.Select(e => SurfaceRowViewModel.ForRoute(e.HttpMethod, e.Route, e.Handler, e.SourceFile, root))),

        new("consumed", "Consumed endpoints", "Consumed", "Endpoints this app CALLS — the app→backend seam", "fa-solid fa-cloud",
            "infra:externalapi",
            s => s.ConsumedEndpoints.Count,
            (s, root) => s.ConsumedEndpoints.Select(e => SurfaceRowViewModel.ForRoute(e.HttpMethod, e.Route, e.Handler, e.SourceFile, root))),

        // PageRoute has no HTTP verb.
        new("routes", "Page routes", "Routes", "The app's screen map", "fa-solid fa-route", "role:Routing",
            s => s.PageRoutes.Count,
            (s, root) => s.PageRoutes.Select(p => SurfaceRowViewModel.ForRoute(null, p.Path,
                $"{p.Component}  ·  {p.Framework}", p.SourceFile, root))),

        new("entities", "Data entities", "Entities", "Persisted models found in the ORM", "fa-solid fa-table", "role:Entity",
            s => s.Entities.Count,
            (s, root) => s.Entities.Select(e => SurfaceRowViewModel.ForName(e.Name, EntityDetail(e), e.SourceFile, root))),

        new("middleware", "Middleware", "Middleware", "Guards / filters / interceptors in the request pipeline", "fa-solid fa-filter", "role:Middleware",
            s => s.Middleware.Count,
            (s, root) => s.Middleware.Select(m => SurfaceRowViewModel.ForName(m.Name, $"{m.Scope}  ·  {m.Framework}", m.SourceFile, root))),

        new("stores", "State / stores", "Stores", "Front-end and view state artifacts", "fa-solid fa-layer-group", "role:Store",
            s => s.StateArtifacts.Count,
            (s, root) => s.StateArtifacts.Select(a => SurfaceRowViewModel.ForName(a.Name, $"{a.Kind}  ·  {a.Library}", a.File, root))),

        // Integrations are taken from every evidence record with a classified surface, strongest first.
        new("integrations", "Integrations", "Integrations", "What this app talks to, and the evidence for it", "fa-solid fa-plug", "infra:database",
            s => s.Evidence.Count(e => e.Surface != ProjectSurface.None),
            (s, _) => s.Evidence.Where(e => e.Surface != ProjectSurface.None)
                .OrderByDescending(e => e.Confidence)
                .Select(SurfaceRowViewModel.ForEvidence),
            CountsTowardAttribution: false),

        new("entrypoints", "Entry points", "Entry", "Bootstrap, config, registration and hook files", "fa-solid fa-rocket", "role:Entry",
            s => s.EntryPoints.Count,
            (s, root) => s.EntryPoints.Select(ep => SurfaceRowViewModel.ForEntryPoint(ep, root))),
    ];

    /// <summary>
    /// The data-entity row subtitle — source, field count, and relation count.
    /// </summary>
    private static string EntityDetail(DataEntity e)
    {
        // The field count is always shown, even at zero, and only a count of exactly 1 drops the
        // plural "s": 0 gives "0 fields", 1 gives "1 field" and 3 gives "3 fields".
        var fields = $"{e.Fields.Count} field{(e.Fields.Count == 1 ? "" : "s")}";
        // The relation part is left out entirely when there are no relations. Otherwise it carries
        // its own leading separator, so 2 relations add "  ·  2 relations".
        var relations = e.Relations.Count > 0
            ? $"  ·  {e.Relations.Count} relation{(e.Relations.Count == 1 ? "" : "s")}"
            : "";
        // With Source "Orm", 3 fields and 1 relation this gives "Orm  ·  3 fields  ·  1 relation".
        // With no relations it ends after the field part.
        return $"{e.Source}  ·  {fields}{relations}";
    }
}

using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks;
using System.IO;

namespace NorlaRix.Core.Semantic;

/// <summary>
/// Builds the domain vocabulary: what the code CONSUMES + PROVIDES, in business terms. It draws on the
/// structured layers already extracted (endpoints, entities, containers, relationships). The result is a
/// compact, curated projection, not a raw dump. It deliberately carries no file paths or source excerpts:
/// paths are implementation detail and not part of the domain, and left in they let the model key a name
/// back to an internal type.
/// </summary>
public static class DomainVocabularyReader
{
    public static DomainVocabulary From(StackReport stack, RoleMap? roles = null)
    {
        // An empty or missing stack gives the shared empty vocabulary rather than a half-filled
        // one.
        if (stack == null || stack.IsEmpty) return DomainVocabulary.Empty;

        var routes = Clean(stack.Endpoints.Select(e => e.Route), RouteCap);
        var pages = Clean(stack.PageRoutes.Select(p => p.Path), PageCap);

        var v = new DomainVocabulary
        {
            Language = stack.Language ?? string.Empty,
            Surfaces = stack.Surfaces.ToString(),
            Frameworks = Clean(stack.Frameworks, FrameworkCap),
            Entities = Clean(stack.Entities.Select(e => e.Name), EntityCap),
            Routes = routes,
            ConsumedRoutes = Clean(stack.ConsumedEndpoints.Select(e => e.Route), RouteCap),
            Pages = pages,
            Apps = Clean(stack.Containers.Select(c => c.Name), AppCap),
            // Screen-level names are a FALLBACK, not a supplement: a routed app already names every URL
            // surface, and adding the components beside them spends the whole budget on templates and
            // leaves no room for the entities the catalog actually needs. Only when there were no routes at
            // all do the template names carry the surface vocabulary, and then they are the whole of it
            // rather than a crowded afterthought.
        };

        // Routes and pages are the capped lists, so this test asks whether any non-empty route or
        // page survived cleaning, not whether the stack declared any.
        v = v with { Screens = (routes.Count == 0 && pages.Count == 0) ? Screens(roles) : Array.Empty<string>() };

        return v;
    }

    /// <summary>Template NAMES as domain vocabulary, from the role map: the file name up to its first dot
    /// of every file whose role counts as a screen. A bounded name set — no paths, no bodies — so the
    /// no-leak invariant holds.</summary>
    private static IReadOnlyList<string> Screens(RoleMap? roles)
    {
        // Without a role map there is no screen fallback even when the stack has no routes.
        if (roles == null) return Array.Empty<string>();
        return Clean(roles.Entries
            .Where(e => ScreenRoles.Contains(e.Value))
            .Select(e =>
            {
                var file = Path.GetFileName(e.Key) ?? string.Empty;
                // A leading-dot file name yields an empty first segment, which Clean then drops;
                // "Cart.view.ts" gives "Cart".
                return file.Length == 0 ? string.Empty : file.Split('.')[0];
            }), ScreenCap);
    }

    /// <summary>
    /// Trim, drop blanks, dedupe and sort ordinally before capping, so the kept subset depends only
    /// on the set of values, never on input order or culture. Past the cap the alphabetically last
    /// values are lost silently.
    /// </summary>
    private static IReadOnlyList<string> Clean(IEnumerable<string> values, int cap) =>
        values.Select(v => v?.Trim() ?? string.Empty)
              .Where(v => v.Length > 0)
              .Distinct(StringComparer.Ordinal)
              .Order(StringComparer.Ordinal)
              .Take(cap)
              .ToList();

    private const int FrameworkCap = 40;
    private const int EntityCap = 80;
    private const int RouteCap = 120;
    private const int PageCap = 60;
    private const int AppCap = 40;
    private const int ScreenCap = 60;

    /// <summary>The roles whose files count as screens.</summary>
    private static readonly SymbolRole[] ScreenRoles = { SymbolRole.Component, SymbolRole.Controller, SymbolRole.Store };
}

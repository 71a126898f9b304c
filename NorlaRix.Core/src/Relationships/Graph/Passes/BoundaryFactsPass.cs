using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships.Boundaries;
using NorlaRix.Core.Stacks;

namespace NorlaRix.Core.Relationships.Graph.Passes;

/// <summary>
/// Promotes stack-detection output — the endpoints, pages, state, entry
/// points, entities and technology facts that otherwise sit only in the
/// app profile — into nodes and facts, and attaches the catalogue's
/// recognizable technologies to their boundaries.
/// </summary>
internal static class BoundaryFactsPass
{
    /// <summary>Facts kept per boundary — enough to read without dominating the side panel.</summary>
    private const int FactCap = 40;

    /// <summary>The floor given to each application within one boundary before the overflow is counted.</summary>
    private const int MinFactsPerApp = 4;

    /// <summary>The group heading for facts that belong to no known application.</summary>
    private const string SharedLabel = "shared";

    /// <summary>
    /// Keeps the first <see cref="FactCap"/> items of an enumeration — a
    /// widening project list would otherwise produce an unreadable panel.
    /// </summary>
    private static List<string> Capped<T>(IReadOnlyList<T> source, Func<T, string> format)
    {
        // With FactCap 40 and 55 items, the first 40 are kept and "… 15 more" is appended, giving
        // 41 lines; an empty source yields an empty list.
        var kept = source.Take(FactCap).Select(format).ToList();
        if (source.Count > FactCap)
            kept.Add($"… {source.Count - FactCap:N0} more");

        return kept;
    }

    /// <summary>
    /// One application's facts — source files, endpoints — grouped under
    /// the application's own name, so a monorepo's list reads as its
    /// projects rather than one undifferentiated pile. A fact whose file
    /// belongs to no known application is "shared", and goes last so the
    /// project blocks read first.
    /// </summary>
    private static List<string> CappedByApp<T>(
        FileBuckets buckets, IReadOnlyList<T> source,
        Func<T, string> fileOf, Func<T, string> format)
    {
        // Zero or one bucket means every fact would land in one group, so the plain cap is used
        // and no heading is emitted.
        if (buckets.Count < 2)
            return Capped(source, format); // nothing to distinguish in a single-project repository

        // Grouping runs over the whole source, so each application's block keeps its facts in
        // their original order.
        var groups = source
            .GroupBy(x => buckets.AppOf(fileOf(x)) ?? SharedLabel, StringComparer.Ordinal)
            .OrderBy(g => g.Key == SharedLabel ? 1 : 0) // deterministic; shared working folders go last
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .ToList();
        // Each group gets an even share with a floor of four: 5 apps give 8 each, 20 apps give
        // max(4, 2) = 4. The total can therefore exceed FactCap, and it also grows by one heading
        // and at most one overflow line per group.
        var per = Math.Max(MinFactsPerApp, FactCap / buckets.Count);
        var kept = new List<string>();
        foreach (var group in groups)
        {
            kept.Add("— " + group.Key + " —");
            kept.AddRange(group.Take(per).Select(format));
            // Count() re-enumerates the group; a negative overflow means the group fit and gets no
            // overflow line.
            var overflow = group.Count() - per;
            if (overflow > 0)
                kept.Add($"… {overflow:N0} more");
        }

        return kept;
    }

    /// <summary>Always-on: fills the application boundaries' facts and the stack nodes.</summary>
    public static void Run(GraphBuildContext g)
    {
        var nodes = g.Nodes;
        var stack = g.Stack;
        // A missing or empty stack leaves every boundary node as it was, including its
        // technologies.
        if (stack is null || stack.IsEmpty)
            return;

        // API: inbound endpoints and the middleware lines.
        if (stack.Endpoints.Count > 0 || stack.Middleware.Count > 0)
        {
            var facts = new List<string>();
            facts.AddRange(CappedByApp(g.Buckets, stack.Endpoints,
                e => e.SourceFile, e => $"{e.HttpMethod,-6} {e.Route}"));
            if (stack.Middleware.Count > 0)
            {
                facts.Add("— middleware —");
                facts.AddRange(CappedByApp(g.Buckets, stack.Middleware,
                    m => m.SourceFile, m => m.Name + " (" + m.Scope + ")"));
            }
            // The middleware count is printed without pluralising, so it reads "1 middleware" and
            // "3 middleware" alike.
            var detail = Summ(stack.Endpoints.Count, "endpoint") +
                         (stack.Middleware.Count > 0 ? $" · {stack.Middleware.Count} middleware" : "");
            SetInfra(nodes, "infra:api", detail, facts);
        }

        // External API: outbound calls the user's code makes, but only
        // ones no application in this multi-project graph defines itself
        // — a call that resolves into another application here is a
        // cross-project edge, and stays at that level.
        var outbound = stack.ConsumedEndpoints.Where(e => !g.MatchedConsumed.Contains(e)).ToList();
        if (outbound.Count > 0)
        {
            var facts = CappedByApp(g.Buckets, outbound,
                e => e.SourceFile, e => $"{e.HttpMethod,-6} {e.Route}  ← {e.Handler}");
            SetInfra(nodes, "infra:externalapi", Summ(outbound.Count, "outbound call"), facts);
        }

        // Database: data-model classes.
        if (stack.Entities.Count > 0)
        {
            var facts = CappedByApp(g.Buckets, stack.Entities,
                e => e.SourceFile, e => e.Relations.Count > 0 ? e.Name + "  → " + string.Join(", ", e.Relations) : e.Name);
            SetInfra(nodes, "infra:database", Summ(stack.Entities.Count, "entity", "entities"), facts);
        }

        // UI: client routes, client state, entry points.
        if (stack.PageRoutes.Count > 0 || stack.StateArtifacts.Count > 0 || stack.EntryPoints.Count > 0)
        {
            var facts = new List<string>();
            facts.AddRange(CappedByApp(g.Buckets, stack.PageRoutes, r => r.SourceFile, r => r.Path + " → " + r.Component));
            if (stack.StateArtifacts.Count > 0)
            {
                facts.Add("— state —");
                facts.AddRange(CappedByApp(g.Buckets, stack.StateArtifacts, s => s.File,
                    s => string.IsNullOrEmpty(s.Library) ? s.Kind + " " + s.Name : $"{s.Kind} {s.Name} ({s.Library})"));
            }
            if (stack.EntryPoints.Count > 0)
            {
                facts.Add("— entry points —");
                facts.AddRange(CappedByApp(g.Buckets, stack.EntryPoints, ep => ep.Path, ep => "[" + ep.Kind + "] " + ep.Detail));
            }
            // Routes take precedence over entry points, and entry points over state, so the detail
            // names only one kind even when several are present.
            var detail = stack.PageRoutes.Count > 0 ? Summ(stack.PageRoutes.Count, "route")
                : stack.EntryPoints.Count > 0 ? Summ(stack.EntryPoints.Count, "entry point")
                : Summ(stack.StateArtifacts.Count, "artifact");
            SetInfra(nodes, "infra:ui", detail, facts);
        }

        // Recognizable technologies are attached to the boundary node the
        // catalogue names for their surface.
        Technologies(g);
    }

    /// <summary>Replaces a node's facts entirely — these passes own them outright.</summary>
    private static void SetInfra(Dictionary<string, RelNode> nodes, string id, string detail, IReadOnlyList<string> facts)
    {
        // This overwrites any existing node with this id, dropping fields such as Technologies;
        // that is why Technologies runs after all SetInfra calls.
        nodes[id] = new RelNode
        {
            Id = id,
            Name = BoundaryCatalog.NameOf(id),
            Kind = id,
            Detail = detail,
            Facts = facts,
        };
    }

    /// <summary>Attaches recognized technologies to the boundary nodes that own them.</summary>
    private static void Technologies(GraphBuildContext g)
    {
        var stack = g.Stack;
        // Only a null or empty Stack returns early in Run, so Stack is non-null here.
        if (stack.Technologies.Count == 0)
            return;

        foreach (var boundary in BoundaryCatalog.All)
        {
            var owned = BoundaryCatalog.OwnedBy(boundary.Id, stack.Technologies, t => t.Surface).ToList();
            if (owned.Count == 0)
                continue;

            // Only an *Engine* may create a missing boundary node — an
            // orthogonal library (a UI library, a mapper, a test framework)
            // draws no tier of its own.
            if (!g.Nodes.ContainsKey(boundary.Id))
            {
                // An existing node accepts any owned technology, but a missing one is created only
                // when an Engine is present.
                if (!owned.Any(t => t.Role == TechnologyRole.Engine))
                    continue;

                g.EnsureBoundary(boundary.Id);
            }

            // A record copy replaces the whole Technologies list rather than merging with it.
            g.Nodes[boundary.Id] = g.Nodes[boundary.Id] with { Technologies = owned };
        }
    }

    /// <summary>"3 endpoints" / "2 pages" / "1 route".</summary>
    /// <param name="n">Item count to interpolate.</param>
    /// <param name="singular">Singular noun, e.g. <c>endpoint</c> — pluralized by appending <c>s</c> unless <paramref name="plural"/> is given.</param>
    /// <param name="plural">Override plural when pluralization isn't just appending <c>s</c> (e.g. entity → entities, not entitys).</param>
    private static string Summ(int n, string singular, string? plural = null) =>
        n + " " + (n == 1 ? singular : plural ?? (singular + "s"));
}

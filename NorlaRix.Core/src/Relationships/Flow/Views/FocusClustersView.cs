using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships.Flow;
using NorlaRix.Core.Relationships.Roles;

namespace NorlaRix.Core.Relationships.Flow.Views;

/// <summary>
/// Every other level: <b>one subject</b> — a role cluster or a boundary — with what it
/// touches drawn around it: code grouped into clusters by role, or as single members where
/// that role is expanded, and, around a role, the boundaries its members cross. The
/// project's edges are lifted to those cards. "Who reaches HttpClient all over the app" is
/// this view around an <c>infra:api</c> boundary; "what do services touch" is the same
/// view around a role.
///
/// A boundary is never a cluster and never an expanded member.
/// </summary>
internal static class FocusClustersView
{
    public static FlowView Build(FlowGraph g, string focusId, IReadOnlySet<SymbolRole> expanded)
    {
        HashSet<string> subject;
        bool withBoundaries;
        FlowNode card;
        string label;
        FlowLevel level;
        if (FocusId.IsBoundary(focusId))
        {
            var b = g.Boundaries.FirstOrDefault(b => b.Id == focusId);
            if (b is null)
            {
                // An unknown boundary id falls back to the top level instead of an empty focus.
                return OverviewView.Build(g);
            }
            // Around a boundary the subject is just the boundary's own id, so only edges that
            // touch it directly count.
            subject = new HashSet<string>(StringComparer.Ordinal) { focusId };
            card = FlowGraph.Boundary(b);
            label = b.Name;
            level = FlowLevel.BoundaryFocus;
            withBoundaries = false;
        }
        else if (FocusId.TryRole(focusId, out var focusRole))
        {
            var members = g.Code.Where(c => c.Role == focusRole).ToList();
            if (members.Count == 0)
            {
                return OverviewView.Build(g);
            }
            subject = members.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
            card = new FlowNode
            {
                Id = focusId,
                Label = RoleCatalog.Label(focusRole),
                Kind = FlowNodeKind.RoleCluster,
                Role = focusRole,
                Count = members.Count,
                CanDrill = true,
                Layer = RoleCatalog.Layer(focusRole)
            };
            label = RoleCatalog.Label(focusRole);
            level = FlowLevel.RoleFocus;
            withBoundaries = true;
        }
        else
        {
            return OverviewView.Build(g);
        }

        // Everything one edge away from the subject. Around a boundary only code is drawn;
        // around a role the boundaries its members cross are drawn too.
        var touching = new Dictionary<string, RelNode>(StringComparer.Ordinal);
        foreach (var r in g.Edges)
        {
            var other = subject.Contains(r.SourceId) ? r.TargetId
                : subject.Contains(r.TargetId) ? r.SourceId
                : null;
            // Edges inside the subject and endpoints missing from the graph are skipped.
            if (other is null || subject.Contains(other) || !g.ById.TryGetValue(other, out var node))
            {
                continue;
            }
            // Around a boundary, other boundaries are left out, so a boundary is never drawn next
            // to another boundary's focus.
            if (!FlowGraph.IsBoundary(node) || withBoundaries)
            {
                touching[other] = node;
            }
        }

        if (touching.Count == 0)
        {
            // A subject with nothing around it falls back to the overview instead of a lone card.
            return OverviewView.Build(g);
        }

        var edges = new List<FlowEdge>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // The card an endpoint is drawn on: the subject, a boundary, an expanded member or
        // its role's cluster; null when the endpoint is not on this level.
        string? EndpointCard(string id) =>
            subject.Contains(id) ? focusId
            : touching.TryGetValue(id, out var m)
                ? FlowGraph.IsBoundary(m) ? m.Id
                : expanded.Contains(m.Role) ? m.Id : FlowGraph.ClusterId(m.Role)
            : null;

        foreach (var e in g.Edges)
        {
            // Only edges whose both ends land on this level are drawn, so edges between two
            // touching nodes count too, lifted to their cards.
            var from = EndpointCard(e.SourceId);
            if (from is null)
            {
                continue;
            }
            var to = EndpointCard(e.TargetId);
            // Edges within one card, such as two members of one cluster, are dropped, and each
            // card pair is drawn once per direction.
            if (to is null || from == to || !seen.Add($"{from}|{to}"))
            {
                continue;
            }
            edges.Add(new FlowEdge { SourceId = from, TargetId = to });
        }

        // The subject card comes first and is flagged so it can be told apart from its neighbours.
        var others = new List<FlowNode> { card with { IsSubject = true } };
        foreach (var n in touching.Values.Where(FlowGraph.IsBoundary))
        {
            others.Add(FlowGraph.Boundary(n));
        }
        foreach (var (role, group) in touching.Values
                     .Where(n => !FlowGraph.IsBoundary(n))
                     .GroupBy(c => c.Role)
                     .ToDictionary(g => g.Key, el => el.ToList()))
        {
            // An expanded role shows each touching member on its own card; the ids match what
            // EndpointCard returns for them.
            if (expanded.Contains(role))
            {
                others.AddRange(group.Select(m => new FlowNode
                {
                    Id = m.Id,
                    Label = m.Name,
                    Kind = FlowNodeKind.Member,
                    Role = role,
                    Layer = RoleCatalog.Layer(role),
                    File = m.File,
                    Line = m.Line,
                    CanDrill = true
                }));
                continue;
            }
            others.Add(new FlowNode
            {
                Id = FlowGraph.ClusterId(role),
                Label = RoleCatalog.Label(role),
                Kind = FlowNodeKind.RoleCluster,
                Role = role,
                Count = group.Count,
                Layer = RoleCatalog.Layer(role),
                CanDrill = true
            });
        }
        return new FlowView { Level = level, FocusLabel = label, Nodes = others, Edges = edges };
    }
}

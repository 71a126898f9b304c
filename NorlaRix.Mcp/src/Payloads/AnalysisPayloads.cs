using NorlaRix.Core.CallGraph;
using NorlaRix.Core.DataModel;
using NorlaRix.Core.DeadCode;
using NorlaRix.Core.Models;

namespace NorlaRix.Mcp.Payloads;

/// <summary>Payloads for the code-analysis tools (dead code, data model, call-graph stats and pivots).</summary>
internal static class AnalysisPayloads
{
    /// <summary>
    /// One row per finding; enums are sent as their names so the payload stays readable and stable
    /// if enum values are renumbered.
    /// </summary>
    internal static object DeadDto(DeadCodeFinding f) => new
    {
        symbol = f.Symbol.FullName,
        kind = f.Symbol.Kind.ToString(),
        file = f.Symbol.FilePath,
        line = f.Symbol.StartLine,
        confidence = f.Confidence.ToString(),
        reason = f.Reason,
        evidence = f.Evidence.ToString(),
        // The project map's vocabulary, so the action is legible without opening the file. Absent for
        // symbols the map cannot locate, which is the same rule as get_project_flow's `role`.
        role = f.Role == SymbolRole.Plain ? null : f.Role.ToString(),
    };

    /// <remarks>
    /// <paramref name="limit"/> caps how many entities are returned; <c>linked</c> is how many were,
    /// against <c>entityCount</c> for the whole model.
    /// </remarks>
    internal static object DataModelDto(ConceptualDataModel model, int limit)
    {
        // Degree counts each association once per end, so an entity linked to two others scores 2,
        // and a self-association adds 2 to the same entity.
        var degree = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var a in model.Associations)
        {
            // GetValueOrDefault starts an unseen id at 0, so the first edge touching it stores 1.
            degree[a.SourceEntityId] = degree.GetValueOrDefault(a.SourceEntityId) + 1;
            degree[a.TargetEntityId] = degree.GetValueOrDefault(a.TargetEntityId) + 1;
        }

        // Linked entities first (a hub list is useless if half of it is orphans), most connected at
        // the top, names settling ties so the output is stable across runs (#235).
        var entities = model.Entities
            .OrderByDescending(e => degree.GetValueOrDefault(e.Id))
            .ThenBy(e => e.Name, StringComparer.Ordinal)
            .Take(limit).ToList();
        // Only entities that survived Take(limit) are in this set; a limit of 0 empties it and
        // with it every edge below.
        var ids = entities.Select(e => e.Id).ToHashSet(StringComparer.Ordinal);

        // An association or inheritance counts only when both ends are in the returned set: an edge
        // pointing past what we return is a pointer into nothing.
        var associations = model.Associations
            .Where(a => ids.Contains(a.SourceEntityId) && ids.Contains(a.TargetEntityId)).ToList();
        // Inheritance edges follow the same both-ends rule as associations, so a parent cut by the
        // limit hides the child's link.
        var inheritances = model.Inheritances
            .Where(h => ids.Contains(h.ChildId) && ids.Contains(h.ParentId)).ToList();

        // The counts report the whole model while the lists hold only the returned slice;
        // truncated is null rather than false when nothing was cut, so the key drops out when
        // serialisers omit nulls.
        return new
        {
            entityCount = model.Entities.Count,
            linked = entities.Count,
            truncated = model.Entities.Count > entities.Count ? (bool?)true : null,
            associationCount = model.Associations.Count,
            inheritanceCount = model.Inheritances.Count,
            entities = entities.Select(e => new
            {
                id = e.Id,
                name = e.Name,
                file = e.FilePath,
                line = e.Line,
                origin = e.Origin.ToString(),
                identifierName = e.IdentifierName,
                properties = e.Properties.Select(p => new { name = p.Name, type = p.Type, isIdentifier = p.IsIdentifier, isNullable = p.IsNullable }),
            }),
            associations = associations.Select(a => new
            {
                source = a.SourceEntityId,
                target = a.TargetEntityId,
                sourceCardinality = a.SourceCardinality.ToMerise(),
                targetCardinality = a.TargetCardinality.ToMerise(),
                sourceProperty = a.SourceProperty,
                targetProperty = a.TargetProperty,
            }),
            inheritances = inheritances.Select(h => new { child = h.ChildId, parent = h.ParentId }),
        };
    }

    /// <summary>
    /// Only the resolved ratio is rounded, to three places, e.g. 0.83333 becomes 0.833; the other
    /// figures pass through unchanged.
    /// </summary>
    internal static object StatsDto(CallGraphStats s) => new
    {
        callables = s.Callables,
        types = s.Types,
        edges = s.Edges,
        resolvedEdges = s.ResolvedEdges,
        externalEdges = s.ExternalEdges,
        ambiguousEdges = s.AmbiguousEdges,
        roots = s.RootCount,
        leaves = s.LeafCount,
        avgFanOut = s.AvgFanOut,
        resolvedRatio = Math.Round(s.ResolvedRatio, 3),
        mostCalled = s.MostCalled.Select(HotspotDto),
        mostCalling = s.MostCalling.Select(HotspotDto),
        externalTargets = s.ExternalTargets.Select(h => new { name = h.Name, count = h.Count }),
    };

    /// <summary>
    /// A line of 0 means no known location and becomes null, so a client never jumps to line 0.
    /// </summary>
    internal static object HotspotDto(CallHotspot h) => new
    {
        name = h.Name,
        symbol = h.FullName,
        count = h.Count,
        file = h.FilePath,
        line = h.Line == 0 ? (int?)null : h.Line,
    };

    /// <summary>
    /// Same line-0 rule as hotspots; role is null for Unknown so only located symbols carry the
    /// map's vocabulary.
    /// </summary>
    internal static object PivotDto(CodePivot p) => new
    {
        symbol = p.Name,
        fullName = p.FullName,
        file = p.FilePath,
        line = p.Line == 0 ? (int?)null : p.Line,
        fanIn = p.FanIn,
        fanOut = p.FanOut,
        kind = p.Kind.ToString(),
        // The project map's vocabulary, so one lens leads into another (#370).
        role = p.Role == SymbolRole.Plain ? null : p.Role.ToString(),
    };

    /// <summary>
    /// File-level pivot has no line, so only the path locates it.
    /// </summary>
    internal static object FilePivotDto(FilePivot p) => new
    {
        symbol = p.Name,
        file = p.Path,
        fanIn = p.FanIn,
        fanOut = p.FanOut,
        kind = p.Kind.ToString(),
        role = p.Role == SymbolRole.Plain ? null : p.Role.ToString(),
    };
}

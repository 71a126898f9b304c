/*
 * Turns a RelationshipGraph into an anonymous object for tool output, with graph counts and flags,
 * nodes, and edges keyed by node ids. A Plain role and an empty reason or label become null, so a
 * serializer that omits nulls leaves them out.
 */
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Mcp.Payloads;

/// <summary>Payload for a relationship graph: its focus, nodes with their roles, and edges.</summary>
internal static class GraphPayloads
{
    internal static object GraphDto(RelationshipGraph g) => new
    {
        focus = g.Focus.Id,
        wholeProject = g.WholeProject,
        totalNodes = g.TotalNodes,
        truncated = g.Truncated,
        nodes = g.Nodes.Select(n => new
        {
            id = n.Id,
            name = n.Name,
            kind = n.Kind,
            file = n.File,
            role = n.Role == SymbolRole.Plain ? null : n.Role.ToString(),
            roleReason = string.IsNullOrEmpty(n.RoleReason) ? null : n.RoleReason,
        }),
        edges = g.Edges.Select(e => new
        {
            from = e.SourceId,
            to = e.TargetId,
            kind = e.Kind.ToString(),
            label = string.IsNullOrEmpty(e.Label) ? null : e.Label,
        }),
    };
}

using System;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships;

/// <summary>
/// The one place that turns a node's identity into the word stamped on it.
///
/// A boundary prefers the node's <b>own declared name</b>, and falls back to the
/// boundary's catalog name only when it has none.
/// </summary>
public static class NodeLabel
{
    public static string For(RelNode n)
    {
        // External is checked first and overrides any kind, name or role.
        if (n.IsExternal) return "External";

        // Boundary ids are tested before the role prefix, so a boundary's own name wins over any
        // role wording.
        if (Boundaries.BoundaryCatalog.IsBoundaryId(n.Kind))
            return string.IsNullOrWhiteSpace(n.Name) ? Boundaries.BoundaryCatalog.NameOf(n.Kind) : n.Name;

        // Role landmarks are labelled from their kind string, not from the node's Role property.
        if (n.Kind.StartsWith(RolePrefix, StringComparison.Ordinal))
        {
            var role = RoleOf(n.Kind);
            // A node with a file reads as one member of the role; without one, as the role's layer.
            return string.IsNullOrEmpty(n.File) ? Roles.RoleCatalog.Label(role) : Roles.RoleCatalog.Singular(role);
        }

        // A node with a named role reads as that role; otherwise its kind decides.
        if (n.Role != SymbolRole.Plain) return Roles.RoleCatalog.Singular(n.Role);
        return ForKind(n.Kind);
    }

    /// <summary>The word for a kind alone, with no identity.</summary>
    public static string ForKind(string kind) => kind switch
    {
        "external" => "External",
        "flow:user" => "Actor",
        "flow:app" => "Application",
        _ when Boundaries.BoundaryCatalog.IsBoundaryId(kind) => Boundaries.BoundaryCatalog.NameOf(kind),
        _ when kind.StartsWith(RolePrefix, StringComparison.Ordinal) => Roles.RoleCatalog.Label(RoleOf(kind)),
        _ => kind,
    };

    private const string RolePrefix = "role:";

    /// <summary>
    /// A suffix that does not parse as a SymbolRole reads as Plain.
    /// </summary>
    private static SymbolRole RoleOf(string kind) =>
        Enum.TryParse<SymbolRole>(kind[RolePrefix.Length..], out var r) ? r : SymbolRole.Plain;
}

using System.Collections.Generic;
using System.Linq;

using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships.Roles;

/// <summary>
/// <para>Display and layering metadata for the 12 classified <see cref="SymbolRole"/> values — the single home of role → plural label / singular label / default
/// layer.</para>
/// <para>Pure read-only data; every role without an entry collapses the same way.</para>
/// </summary>
public static class RoleCatalog
{
    /// <summary>
    /// Shared by Label and Singular, so an unlisted role reads "Other" in both plural and singular
    /// form.
    /// </summary>
    private const string DefaultLabel = "Other"; // labelled residual bucket
    /// <summary>
    /// An unlisted role lands on layer 3 beside Service, Helper and Lifecycle rather than at either
    /// end of the stack.
    /// </summary>
    private const int DefaultLayer = 3; // neutral mid-layer, the same as Service

    public sealed record RoleInfo(SymbolRole Role, string PluralLabel, string SingularLabel, int Layer);

    /// <summary>
    /// ToDictionary throws on a repeated role, so each SymbolRole may appear only once in this
    /// list.
    /// </summary>
    private static Dictionary<SymbolRole, RoleInfo> Build() => new RoleInfo[] {
            new(SymbolRole.Component, "UI", "Component", 1),
            new(SymbolRole.Store, "State", "Store", 1),
            new(SymbolRole.Template, "Templates", "Template", 1),
            new(SymbolRole.Entry, "Entry", "Entry point", 1),
            new(SymbolRole.Routing, "Routing", "Router", 1),
            new(SymbolRole.Controller, "Controllers", "Controller", 2),
            new(SymbolRole.Middleware, "Middleware", "Middleware", 2),
            new(SymbolRole.Service, "Services", "Service", 3),
            new(SymbolRole.Repository, "Repositories", "Repository", 4),
            new(SymbolRole.Entity, "Entities", "Entity", 5),
            new(SymbolRole.Helper, "Helpers", "Helper", 3),
            new(SymbolRole.Lifecycle, "Lifecycle", "Lifecycle", 3),
        }.ToDictionary(r => r.Role);

    /// <summary>
    /// Built once when the type is first used; All, Find, Label, Singular and Layer all read this
    /// one table.
    /// </summary>
    private static readonly IReadOnlyDictionary<SymbolRole, RoleInfo> Table = Build();

    /// <summary>All known roles (for callers that need the full set, eg. layering every <see cref="SymbolRole"/>).</summary>
    public static IReadOnlyList<RoleInfo> All { get; } = Table.Values.ToList();

    /// <summary><paramref name="role"/>'s metadata, or <see langword="null"/> for a role with no entry.</summary>
    public static RoleInfo? Find(SymbolRole role) => Table.GetValueOrDefault(role);

    /// <summary>The group-plural label for <paramref name="role"/>.</summary>
    public static string Label(SymbolRole role) => Find(role)?.PluralLabel ?? DefaultLabel;

    /// <summary>The singular label for <paramref name="role"/>.</summary>
    public static string Singular(SymbolRole role) => Find(role)?.SingularLabel ?? DefaultLabel;

    /// <summary><paramref name="role"/>'s default layer.</summary>
    public static int Layer(SymbolRole role) => Find(role)?.Layer ?? DefaultLayer;
}

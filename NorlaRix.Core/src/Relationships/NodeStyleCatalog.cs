using System;
using System.Collections.Generic;
using System.Linq;
using NorlaRix.Core.Models;

namespace NorlaRix.Core.Relationships;

/// <summary>The colour, icon, shape and one-line definition for every drawable kind.</summary>
public static class NodeStyleCatalog
{
    /// <summary>
    /// One node's looks, plus the one-line <see cref="Definition"/> of what its kind is.
    /// </summary>
    public sealed record NodeStyle(string Fill, string Border, string Glyph, NodeSilhouette Shape, string Definition = "");

    // The style for a kind nothing claimed.
    private static readonly NodeStyle Fallback = new(
        "#F5F5F5", "#B3B3B3", "fa-solid fa-arrow-up-right-from-square", NodeSilhouette.Card);

    /// <summary>The one-line definition of a kind, or empty when it has none.</summary>
    public static string DefinitionOf(string kind) => For(kind).Definition;

    /// <summary>
    /// The palette, keyed by the string each identity already carries — a language
    /// kind, a boundary id, or <c>role:*</c> — so a node takes its colour and icon from
    /// what it is.
    /// </summary>
    private static Dictionary<string, NodeStyle> Build()
    {
        // Keys are compared ordinally, so "class" does not match "Class".
        var table = new Dictionary<string, NodeStyle>(StringComparer.Ordinal)
        {
            ["focus"] = new NodeStyle("#FFF2CC", "#D6B656", Fallback.Glyph, NodeSilhouette.Card),
            ["external"] = Fallback,
            ["Class"] = new NodeStyle("#DAE8FC", "#6C8EBF", "fa-solid fa-cube", NodeSilhouette.Card, "A class, struct, or record."),
            ["Interface"] = new NodeStyle("#E1D5E7", "#9673A6", "fa-solid fa-puzzle-piece", NodeSilhouette.Card, "An interface, trait, or module contract."),
            ["Method"] = new NodeStyle("#D5E8D4", "#82B366", "fa-solid fa-bolt", NodeSilhouette.Card, "A method or constructor."),
            ["Function"] = new NodeStyle("#FFE6CC", "#D79B00", "fa-solid fa-code", NodeSilhouette.Card, "A free function."),
            ["Enum"] = new NodeStyle("#FFF2CC", "#D6B656", "fa-solid fa-list-ol", NodeSilhouette.Card, "An enumeration."),
            ["File"] = new NodeStyle("#E8F0FE", "#5C85D6", "fa-solid fa-file-code", NodeSilhouette.Card,
                "A source file. Whole-project and file views group everything by file."),
            ["Namespace"] = new NodeStyle("#EDEFF2", "#8792A2", "fa-solid fa-folder-tree", NodeSilhouette.Card),
            ["Field"] = new NodeStyle("#F3F6FA", "#8FA3BF", "fa-solid fa-hashtag", NodeSilhouette.Card),
            ["Property"] = new NodeStyle("#F3F6FA", "#8FA3BF", "fa-solid fa-sliders", NodeSilhouette.Card),
            ["Event"] = new NodeStyle("#FDF2F8", "#C084A8", "fa-solid fa-bell", NodeSilhouette.Card),
            ["EnumMember"] = new NodeStyle("#FFF8E1", "#C9A227", "fa-solid fa-list-ol", NodeSilhouette.Card),
            ["Delegate"] = new NodeStyle("#EDE7F6", "#7E57C2", "fa-solid fa-arrow-right-arrow-left", NodeSilhouette.Card),
            ["TypeAlias"] = new NodeStyle("#E1D5E7", "#9673A6", "fa-solid fa-tag", NodeSilhouette.Card),

            // The boundary lane: systems the code talks to, each with its own shape.
            ["infra:database"] = new NodeStyle("#FFE0B2", "#B85C00", "fa-solid fa-database", NodeSilhouette.Cylinder,
                "A database / persistence store this project uses."),
            ["infra:api"] = new NodeStyle("#C8E6C9", "#2E7D32", "fa-solid fa-network-wired", NodeSilhouette.Hexagon,
                "An HTTP API this project exposes (its own endpoints)."),
            ["infra:externalapi"] = new NodeStyle("#BBDEFB", "#1565C0", "fa-solid fa-cloud", NodeSilhouette.External,
                "An outside service this project calls. Dashed = beyond your codebase."),
            ["infra:ui"] = new NodeStyle("#E1D5F5", "#6A3FA0", "fa-solid fa-desktop", NodeSilhouette.Card,
                "The user-interface boundary."),
            ["infra:queue"] = new NodeStyle("#B2DFDB", "#00796B", "fa-solid fa-envelopes-bulk", NodeSilhouette.Hexagon,
                "A message queue or broker."),
            ["infra:cache"] = new NodeStyle("#FFCDD2", "#C62828", "fa-solid fa-bolt", NodeSilhouette.Cylinder,
                "A cache such as Redis or an in-memory store."),
            ["infra:storage"] = new NodeStyle("#D7CCC8", "#5D4037", "fa-solid fa-box-archive", NodeSilhouette.Cylinder,
                "Object / file storage such as S3 or blob storage."),
            ["infra:auth"] = new NodeStyle("#CFD8DC", "#455A64", "fa-solid fa-shield-halved", NodeSilhouette.Shield,
                "Authentication and authorization."),
            ["infra:platform"] = new NodeStyle("#EDE7F6", "#5E35B1", "fa-solid fa-puzzle-piece", NodeSilhouette.Stadium,
                "The host CMS a plugin / theme / module plugs into (WordPress, Magento, …)."),
            ["infra:jobs"] = new NodeStyle("#FFF9C4", "#F9A825", "fa-solid fa-clock-rotate-left", NodeSilhouette.Hexagon,
                "Scheduled or background work."),
            ["infra:framework"] = new NodeStyle("#EDE9FE", "#7C4DFF", "fa-solid fa-layer-group", NodeSilhouette.Stadium,
                "The framework this app is built on (Laravel, Symfony, …). Its config files point here — except the ones that configure a specific boundary, which point at that boundary instead: config/database.php goes to the Database, not here."),

            // The layered model's own landmarks — stadiums and a circle.
            ["flow:user"] = new NodeStyle("#E8F5E9", "#2E7D32", "fa-solid fa-user", NodeSilhouette.Circle,
                "The person using the app — where a flow begins."),
            ["flow:app"] = new NodeStyle("#E8EAF6", "#3949AB", "fa-solid fa-cubes", NodeSilhouette.Stadium,
                "The whole application shown as one node (the Overview flow)."),

            // A feature — the vertical axis, in rose-pink.
            ["flow:feature"] = new NodeStyle("#FCE4EC", "#AD1457", "fa-solid fa-layer-group", NodeSilhouette.Stadium,
                "A FEATURE — a user-facing capability, and the files that serve it. The vertical axis, beside the horizontal role layers."),

            // Horizontal layer landmarks, one per role.
            ["role:Controller"] = new NodeStyle("#E8EAF6", "#3949AB", "fa-solid fa-tower-broadcast", NodeSilhouette.Card,
                "Entry to a layer — handles requests or user actions (API endpoints, MVVM view-models, framework controllers)."),
            ["role:Service"] = new NodeStyle("#E0F2F1", "#00897B", "fa-solid fa-gears", NodeSilhouette.Card,
                "Application / domain logic. Orchestrates other code and talks to repositories and entities."),
            ["role:Repository"] = new NodeStyle("#FFF3E0", "#EF6C00", "fa-solid fa-warehouse", NodeSilhouette.Card,
                "Persistence — code that reads or writes the database / storage seam."),
            ["role:Entity"] = new NodeStyle("#F3E5F5", "#8E24AA", "fa-solid fa-table", NodeSilhouette.Card,
                "A data model — a thing that gets stored (an ORM entity, a table-backed class)."),
            ["role:Component"] = new NodeStyle("#E8F5E9", "#43A047", "fa-solid fa-window-maximize", NodeSilhouette.Card,
                "A UI view: a window, a screen, or a .vue / .tsx / .svelte component."),
            ["role:Template"] = new NodeStyle("#F1F8E9", "#7CB342", "fa-solid fa-code", NodeSilhouette.Card,
                "The markup half of a view (Blade, Twig, .axaml, Angular HTML). Presentation only, no logic."),
            ["role:Store"] = new NodeStyle("#E0F7FA", "#00838F", "fa-solid fa-layer-group", NodeSilhouette.Card,
                "Front-end or view state — a Redux / Zustand / Pinia store, React Context, or a view-model's observable state."),
            ["role:Entry"] = new NodeStyle("#FCE4EC", "#C2185B", "fa-solid fa-rocket", NodeSilhouette.Card,
                "Where the frontend app starts — the mount (main.tsx / main.ts), the index.html shell, a Next _app."),
            ["role:Routing"] = new NodeStyle("#EFEBE9", "#6D4C41", "fa-solid fa-route", NodeSilhouette.Card,
                "The route-config that maps URLs to views (Vue router/index.ts, an Angular *-routing.module.ts, React routes.tsx)."),
            ["role:Middleware"] = new NodeStyle("#ECEFF1", "#546E7A", "fa-solid fa-filter", NodeSilhouette.Card,
                "Intercepts the request pipeline — guards, filters, interceptors."),
            ["role:Helper"] = new NodeStyle("#F1F3F4", "#78909C", "fa-solid fa-screwdriver-wrench", NodeSilhouette.Card,
                "A stateless utility."),
            ["role:Lifecycle"] = new NodeStyle("#F0F4C3", "#827717", "fa-solid fa-plug", NodeSilhouette.Card,
                "A CMS plugin/theme/module's install / uninstall / setup / registration script (a WordPress uninstall.php, a Magento InstallSchema). The host runs it, not app code."),
            ["role:Plain"] = new NodeStyle("#F5F5F5", "#90A4AE", "fa-solid fa-cube", NodeSilhouette.Card,
                "Ordinary code with no special architectural role."),
        };

        // The language's synonyms share a declaration and therefore a style.
        Alias(table, "Class", "Struct", "Record");
        // Aliases must come after the entries they copy. The indexer throws if the source key is
        // missing.
        Alias(table, "Interface", "Trait", "Module");
        Alias(table, "Method", "Constructor");

        // Every role has a kind; a role with no entry above gets the fallback.
        foreach (var role in Enum.GetValues<SymbolRole>())
            table.TryAdd(KindOf(role), Fallback);

        return table;
    }

    private static void Alias(Dictionary<string, NodeStyle> table, string source, params string[] aliases)
    {
        // An alias shares the source's record instance, and an existing alias key is overwritten.
        foreach (var alias in aliases) table[alias] = table[source];
    }

    /// <summary>
    /// Static initializers run in textual order. Build reads Fallback, so Fallback must stay above
    /// this line, and Kinds must stay below it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, NodeStyle> Table = Build();

    /// <summary>Every known kind.</summary>
    public static IReadOnlyList<string> Kinds { get; } = Table.Keys.ToList();

    /// <summary>
    /// An unknown kind falls back to the neutral card rather than failing.
    /// </summary>
    public static NodeStyle For(string kind) =>
        Table.TryGetValue(kind, out var style) ? style : Fallback;

    /// <summary>Fill and border together for a kind.</summary>
    public static (string Fill, string Border) Hex(string kind)
    {
        var s = For(kind);
        return (s.Fill, s.Border);
    }

    /// <summary>Font Awesome 6 free-solid class for a kind — the node's corner badge.</summary>
    public static string Glyph(string kind) => For(kind).Glyph;

    /// <summary>The node's silhouette — the real shape, not only its badge glyph.</summary>
    public static NodeSilhouette Shape(string kind) => For(kind).Shape;

    /// <summary>Whether a kind is a flow or infrastructure landmark rather than code.</summary>
    public static bool IsLandmark(string kind) =>
        kind.StartsWith("flow:", StringComparison.Ordinal)
        || kind.StartsWith("infra:", StringComparison.Ordinal);

    /// <summary>
    /// This produces, for example, "role:Controller". It must match the role keys in the table and
    /// the prefix NodeLabel strips.
    /// </summary>
    public static string KindOf(SymbolRole role) => "role:" + role;

    /// <summary>
    /// The kind a node is styled under: <c>external</c> for external nodes, the role's
    /// kind for a node with a named role, and otherwise the node's own kind.
    /// </summary>
    public static string StyleKind(RelNode n)
        => n.IsExternal ? "external"
        : n.Role == SymbolRole.Plain ? n.Kind
        : KindOf(n.Role);
}

/*
 * Supplies the data behind a legend page. It holds three read-only lists: node sections, edge
 * swatches and code-view tints. Each node entry looks up its shape, colours, glyph and definition
 * in NodeStyleCatalog by a kind key. Edge and tint swatches come from EdgePalette, except for the
 * literal diff colours. The lists are built once per instance by property initializers. The six
 * headings are read through Loc.Get on every access and are re-announced whenever the language
 * changes.
 */
using Avalonia.Media;
using NorlaRix.Core.Relationships;
using NorlaRix.Desktop.Controls;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The diagram LEGEND: every node shape round the centre, plus the edges (solid /
/// dashed / coloured) and what each stands for — and at the end the list of what
/// COLOURS THE CODE VIEW ITSELF (imports, calls, inheritance, infrastructure).
/// Node and edge swatches come from <see cref="NodeStyleCatalog"/> and
/// <see cref="EdgePalette"/>, so this page stays in step with the diagram.
/// </summary>
public sealed class HelpViewModel : PageViewModelBase
{
    public HelpViewModel()
    {
        // The handler only raises PropertyChanged. Each heading getter calls Loc.Get again, so a
        // binding that re-reads it gets the text in the new language. The section, edge and tint
        // strings are literal English and are not re-announced.
        LocalizationManager.LanguageChanged += () =>
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(EdgesTitle));
            OnPropertyChanged(nameof(EdgesSubtitle));
            OnPropertyChanged(nameof(TintsTitle));
            OnPropertyChanged(nameof(TintsSubtitle));
        };
    }

    /// <summary>
    /// Every entry except the diff nodes goes through Node, so its shape, fill, border, glyph and
    /// definition come from NodeStyleCatalog. The second and third arguments are only the chip
    /// label and display name shown on the page.
    /// </summary>
    public IReadOnlyList<LegendSection> Sections { get; } =
    [
        new("Architecture roles", "How each file / class is categorised on the whole-project flow — derived from structure, not names.",
        [
            Node("role:Controller", "CONTROLLER", "Controller"),
            Node("role:Service", "SERVICE", "Service"),
            Node("role:Repository", "REPOSITORY", "Repository"),
            Node("role:Entity", "ENTITY", "Entity"),
            Node("role:Component", "COMPONENT", "Component"),
            Node("role:Template", "TEMPLATE", "Template"),
            Node("role:Store", "STORE", "Store"),
            Node("role:Entry", "ENTRY", "Entry"),
            Node("role:Routing", "ROUTING", "Routing"),
            Node("role:Middleware", "MIDDLEWARE", "Middleware"),
            Node("role:Helper", "HELPER", "Helper"),
            Node("role:Lifecycle", "LIFECYCLE", "Lifecycle"),
            Node("role:Plain", "PLAIN", "Plain"),
        ]),
        new("Code nodes", "The structural kind of a symbol, shown in focused views (a file's neighbourhood, a symbol's fan).",
        [
            Node("File", "FILE", "File"),
            Node("Class", "CLASS", "Class"),
            Node("Interface", "INTERFACE", "Interface"),
            Node("Method", "METHOD", "Method"),
            Node("Function", "FUNCTION", "Function"),
            Node("Enum", "ENUM", "Enum"),
        ]),
        new("Boundaries & flow", "Where your code meets the outside world. Each infrastructure boundary has its own silhouette.",
        [
            Node("flow:user", "USER", "User"),
            Node("flow:app", "APP", "App"),
            Node("infra:ui", "UI", "UI"),
            Node("infra:database", "DATABASE", "Database"),
            Node("infra:api", "API", "API"),
            Node("infra:externalapi", "EXT. API", "External API"),
            Node("infra:cache", "CACHE", "Cache"),
            Node("infra:queue", "QUEUE", "Message queue"),
            Node("infra:storage", "STORAGE", "Storage"),
            Node("infra:auth", "AUTH", "Auth"),
            Node("infra:jobs", "JOBS", "Background jobs"),
            Node("infra:platform", "PLATFORM", "Platform"),
            Node("infra:framework", "FRAMEWORK", "Framework"),
        ]),
        new("Git diff nodes", "On the Git tab, a node is coloured by what happened to it between the two compared commits.",
        [
            new LegendItem("diff:added", "card", B("#DCFCE7"), B("#16A34A"), "fa-solid fa-square-plus", "ADDED", "Added", "A file, function, or connection that appeared between the two commits."),
            new LegendItem("diff:removed", "dashed", B("#FEE2E2"), B("#DC2626"), "fa-solid fa-square-minus", "REMOVED", "Removed", "Something deleted between the two commits — drawn dashed."),
            new LegendItem("diff:modified", "card", B("#FEF3C7"), B("#D97706"), "fa-solid fa-pen-to-square", "MODIFIED", "Modified", "Something whose body changed between the two commits."),
        ]),
    ];

    /// <summary>
    /// The boolean marks the entries whose text says the line is dashed or dotted. The last
    /// argument is null here, while CodeTints fills it with a solid brush. The two diff connections
    /// use literal colours, so they follow the diff-node colours above rather than EdgePalette.
    /// </summary>
    public IReadOnlyList<LegendEdge> Edges { get; } =
    [
        new(Edge(RelationKind.Calls),      false, "Calls / depends on", "One node calls or depends on another.", null),
        new(Edge(RelationKind.InheritsFrom),   false, "Inherits from",      "A type extends or implements another.", null),
        new(Edge(RelationKind.Contains),   true,  "Contains",           "A type contains a member (dashed).", null),
        new(Edge(RelationKind.UsesType),   true,  "Uses type",          "A member uses another type (dotted).", null),
        new(Edge(RelationKind.Touches), false, "Touches infrastructure", "Code reads/writes a boundary (DB, cache, queue, external API…).", null),
        new(B("#16A34A"), false, "Added connection",   "A dependency that appeared in this diff (Git).", null),
        new(B("#DC2626"), true,  "Removed connection", "A dependency that disappeared in this diff (Git, dashed).", null),
    ];

    /// <summary>
    /// What the CODE view itself is coloured by: each entry pairs the line wash from
    /// <see cref="EdgePalette.Wash"/> with the solid brush of the same relation kind.
    /// </summary>
    public IReadOnlyList<LegendEdge> CodeTints { get; } =
    [
        new((IBrush?)EdgePalette.Wash(RelationKind.UsesType),
            false, "Imports / uses a file",
            "An import, a render call, or a type from another file — the commonest tint in a JS/TS file.",
            EdgePalette.Solid(RelationKind.UsesType)),
        new((IBrush?)EdgePalette.Wash(RelationKind.Calls),
            false, "Calls into another file",
            "This line calls something defined elsewhere in the project.",
            EdgePalette.Solid(RelationKind.Calls)),
        new((IBrush?)EdgePalette.Wash(RelationKind.InheritsFrom),
            false, "Inherits from another file",
            "The declaration line whose base type lives in another file.",
            EdgePalette.Solid(RelationKind.InheritsFrom)),
        new((IBrush?)EdgePalette.Wash(RelationKind.Touches),
            false, "Touches infrastructure",
            "A driver or client call: the database, a cache, a queue, an external API.",
            EdgePalette.Solid(RelationKind.Touches)),
    ];

    /// <summary>
    /// Computed on each read, not cached, so the LanguageChanged handler only has to raise
    /// PropertyChanged for these names.
    /// </summary>
    public string Title      => Loc.Get("Help_Title");
    public string Subtitle   => Loc.Get("Help_Subtitle");
    public string EdgesTitle => Loc.Get("Help_Edges_Title");
    public string EdgesSubtitle => Loc.Get("Help_Edges_Subtitle");
    public string TintsTitle => Loc.Get("Help_Tints_Title");
    public string TintsSubtitle => Loc.Get("Help_Tints_Subtitle");

    /// <summary>
    /// The hex text must be in a form Color.Parse accepts. This covers both the literal colours in
    /// this class and the strings returned by NodeStyleCatalog.Hex.
    /// </summary>
    private static IBrush B(string hex) => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(hex));

    /// <summary>
    /// Builds one legend item from a kind key. For example, "infra:database" gets its own
    /// silhouette, colours and glyph from the catalog, and the chip reads "DATABASE".
    /// </summary>
    private static LegendItem Node(string kind, string chip, string name)
    {
        // The catalog's definition text becomes the item's description, so the descriptions of
        // catalog-driven items live in NodeStyleCatalog.
        var def = NodeStyleCatalog.DefinitionOf(kind);
        // The first value is used as the fill and the second as the border. Both pass through B,
        // so both must be parseable colour strings.
        var (bg, edge) = NodeStyleCatalog.Hex(kind);
        // The shape is turned into a template key by ShapeName. Any silhouette not listed there
        // falls back to "card". This is the same key the diff entries pass by hand.
        return new LegendItem(kind, ShapeName(NodeStyleCatalog.Shape(kind)), B(bg), B(edge), NodeStyleCatalog.Glyph(kind), chip, name, def);
    }

    // The legend panel styles by silhouette NAME (one DataTemplate per shape), so map
    // the drawing-primitive enum back to its template key.
    private static string ShapeName(NodeSilhouette shape) => shape switch
    {
        NodeSilhouette.Stadium => "stadium",
        NodeSilhouette.Circle => "circle",
        NodeSilhouette.Cylinder => "cylinder",
        NodeSilhouette.Hexagon => "hexagon",
        NodeSilhouette.Shield => "shield",
        NodeSilhouette.External => "dashed",
        _ => "card",
    };

    // One edge swatch in the legend — the SAME brush the canvas draws that kind with.
    private static IBrush Edge(RelationKind kind) => EdgePalette.Solid(kind);
}

/*
 * Builds the read-only detail-panel model for a selected graph node through two paths: the public
 * constructor for a code symbol or file, and ForBoundary, which uses the private constructor for a
 * knowledge-graph node. Both paths set the same get-only properties once, and the Has* flags are
 * computed from those collections so the view can hide empty sections. Static helpers map fact
 * section headers to icons and themed colors, and the brushes for each header are kept in a shared
 * cache.
 */
namespace NorlaRix.Desktop.ViewModels;

using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorlaRix.Core.CallGraph;
using NorlaRix.Core.Files;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;

public sealed class NodeDetailsViewModel
{
    /// <summary>
    /// Keyed case-insensitively, so "Endpoints" and "endpoints" share one entry, which matches the
    /// lower-casing in FactColor.
    /// </summary>
    private static readonly Dictionary<string, (IBrush Border, IBrush Soft)> AccentCache = new(StringComparer.OrdinalIgnoreCase);

    // Symbol / file path: rich signature + usage breakdown.
    public NodeDetailsViewModel(string title, string kindText, Controls.NodePalette.KindStyle style,
                                CodeSymbol? symbol, SymbolUsage? usage,
                                FileDetails? file, string repoRoot,
                                IReadOnlyList<FileDetails>? associatedFiles = null)
    {
        Title = title;
        KindText = kindText.ToUpperInvariant();
        KindBrush = style.Border;
        KindSoftBrush = style.Soft;
        Signature = symbol?.Signature ?? string.Empty;
        HasSignature = !string.IsNullOrWhiteSpace(Signature);
        // Gives "path:line" relative to the repo root when a symbol is present, for example
        // "src/A.cs:42". Otherwise it falls back to the file's relative path, then to an empty
        // string.
        Location = symbol is not null
            ? $"{Display.RelativePath(symbol.FilePath, repoRoot)}:{symbol.StartLine}"
            : file?.RelativePath ?? string.Empty;

        var metrics = new List<MetricTileViewModel>();
        if (symbol is not null)
        {
            // The line range is inclusive: StartLine 10 and EndLine 12 give 3. Math.Max keeps the
            // tile at 1 or more even if EndLine precedes StartLine.
            var lineCount = Math.Max(1, symbol.EndLine - symbol.StartLine + 1);
            metrics.Add(new("fa-solid fa-align-left", lineCount.ToString("N0"), "Lines", Avalonia.Media.Color.Parse("#61AFEF")));
            // With a symbol but null usage, both the "Used by" and "Calls" tiles show 0.
            metrics.Add(new("fa-solid fa-arrow-right-to-bracket",
                            (usage?.Callers.Count ?? 0).ToString(), "Used by", Avalonia.Media.Color.Parse("#98C379")));
            metrics.Add(new("fa-solid fa-arrow-right-from-bracket",
                            (usage?.Callees.Count ?? 0).ToString(), "Calls", Avalonia.Media.Color.Parse("#E5C07B")));
        }
        else if (file is not null)
        {
            // This branch runs only when there is no symbol, so a symbol's metrics take precedence
            // over its file's counts.
            metrics.Add(new("fa-solid fa-align-left", file.Lines.ToString("N0"), "Lines", Avalonia.Media.Color.Parse("#61AFEF")));
            metrics.Add(new("fa-solid fa-cube", file.Classes.ToString(), "Classes", Avalonia.Media.Color.Parse("#E5C07B")));
            metrics.Add(new("fa-solid fa-diagram-next", file.Functions.ToString(), "Functions", Avalonia.Media.Color.Parse("#98C379")));
        }
        Metrics = metrics;

        // A null usage yields empty lists, which turns HasCallers and HasCallees false.
        Callers = usage?.Callers.Select(c => new CallSiteRowViewModel(c, repoRoot)).ToList() ?? [];
        Callees = usage?.Callees.Select(c => new CallSiteRowViewModel(c, repoRoot)).ToList() ?? [];

        if (file is not null)
        {
            var icon = FileIconCatalog.For(file.Name);
            FileName = file.Name;
            FileIcon = icon.Icon;
            FileIconBrush = new SolidColorBrush(icon.Color);
            HasFile = true;
            // GitTracked becomes true as soon as Git data exists, even when neither the last
            // commit nor the first-added date is present.
            if (file.Git is { } git)
            {
                GitTracked = true;
                if (git.Last is { } last) { LastTouched = Display.RelativeTime(last.Date); LastMessage = last.Message; }
                // The exact date is converted to local time before formatting, so it can differ by
                // a day from the UTC date.
                if (git.FirstAddedDate is { } first) { FirstAdded = Display.RelativeTime(first); FirstAddedExact = first.ToLocalTime().ToString("yyyy-MM-dd"); HasFirstAdded = true; }
            }
        }

        // Null entries in associatedFiles are dropped before rows are built.
        AssociatedFiles = (associatedFiles ?? Array.Empty<FileDetails>()).Where(f => f is not null).Select(f => new NodeFileRowViewModel(f, repoRoot)).ToList();
    }

    public string Title { get; }
    public string KindText { get; }
    public IBrush KindBrush { get; }
    public IBrush KindSoftBrush { get; }
    public string Location { get; }
    public string Signature { get; }
    public bool HasSignature { get; }
    /// <summary>
    /// These flags are recomputed on each read, but the properties behind them never change after
    /// construction.
    /// </summary>
    public bool HasFactGroups => FactGroups.Count > 0;
    public bool HasDescription => Description.Length > 0;
    public bool HasInfoRows => InfoRows.Count > 0;
    public bool HasComposition => Composition.Count > 0;

    public IReadOnlyList<MetricTileViewModel> Metrics { get; } = Array.Empty<MetricTileViewModel>();
    public IReadOnlyList<CallSiteRowViewModel> Callers { get; } = Array.Empty<CallSiteRowViewModel>();
    public IReadOnlyList<CallSiteRowViewModel> Callees { get; } = Array.Empty<CallSiteRowViewModel>();
    public bool HasCallers => Callers.Count > 0;
    public bool HasCallees => Callees.Count > 0;
    public bool HasUsageLists => HasCallers || HasCallees;
    public string CallersCountText => Callers.Count.ToString();
    public string CalleesCountText => Callees.Count.ToString();

    // Breakdown groups and generic facts (directories, non-code files).
    public IReadOnlyList<FactGroupViewModel> FactGroups { get; } = Array.Empty<FactGroupViewModel>();
    public string Description { get; } = string.Empty;
    public IReadOnlyList<InfoRowViewModel> InfoRows { get; } = Array.Empty<InfoRowViewModel>();
    public IReadOnlyList<CompositionRowViewModel> Composition { get; } = Array.Empty<CompositionRowViewModel>();

    // File details (file nodes resolved to a tracked file).
    public bool HasFile { get; }
    public bool GitTracked { get; }
    public string FileName { get; } = string.Empty;
    public string FileIcon { get; } = string.Empty;
    public IBrush FileIconBrush { get; } = Brushes.Gray;
    public string FirstAdded { get; } = string.Empty;
    public string FirstAddedExact { get; } = string.Empty;
    public bool HasFirstAdded { get; }
    public string LastTouched { get; } = string.Empty;
    public string LastMessage { get; } = string.Empty;
    public IReadOnlyList<NodeFileRowViewModel> AssociatedFiles { get; } = Array.Empty<NodeFileRowViewModel>();
    public bool HasAssociatedFiles => AssociatedFiles.Count > 0;

    // Knowledge-graph node (folder / infrastructure / technology): its name,
    // detail and loaded facts drive the whole panel.
    public static NodeDetailsViewModel ForBoundary(RelNode node, BoundaryDetail? extra = null) =>
        new(node, Controls.NodePalette.Style(NodeStyleCatalog.StyleKind(node)), KindLabel(node), DefaultFactHeader(node.Kind), extra);

    /// <summary>
    /// Symbol-only members keep their defaults here, so Callers and Callees stay empty and HasFile
    /// stays false.
    /// </summary>
    private NodeDetailsViewModel(RelNode node, Controls.NodePalette.KindStyle style, string kindText, string defaultHeader, BoundaryDetail? extra)
    {
        Title = node.Name;
        KindText = kindText.ToUpperInvariant();
        KindBrush = style.Border;
        KindSoftBrush = style.Soft;
        Location = node.Detail;
        Signature = string.Empty;
        Description = extra?.Description ?? string.Empty;
        InfoRows = extra?.Info ?? Array.Empty<InfoRowViewModel>();
        Composition = extra?.Composition ?? Array.Empty<CompositionRowViewModel>();

        var groups = new List<FactGroupViewModel>();
        var items = new List<string>();
        var header = defaultHeader;

        // Split the node's bullets into "— header" sections.
        foreach (var fact in extra?.ReplacesFacts == true ? [] : node.Facts)
        {
            // A dash-prefixed fact opens a new section. Items gathered so far are flushed under
            // the previous header first, then dashes, spaces and tabs are trimmed from both ends
            // of the new header.
            if (fact.StartsWith('—'))
            {
                Flush();
                header = Capitalize(fact.Trim('—', ' ', '\t'));
            }
            else
            {
                items.Add(fact.TrimEnd());
            }
        }
        // Flushes the items after the last header. Facts that come before any header fall under
        // defaultHeader.
        Flush();

        // Supplied groups are appended after the groups parsed from the node's facts, so they
        // appear last.
        if (extra?.ExtraGroups is { Count: > 0 } xg)
        {
            groups.AddRange(xg);
        }

        FactGroups = groups;

        // One metric tile per group; otherwise a single headline number.
        if (groups.Count > 0)
        {
            // Each tile shows its group's item count, with the icon and color looked up from the
            // group's header.
            Metrics = groups.Select(g => new MetricTileViewModel(FactIcon(g.Header), g.Items.Count.ToString("N0"), g.Header, FactColor(g.Header))).ToList();
        }
        else if (LeadingCount(node.Detail) is { } n)
        {
            Metrics = new List<MetricTileViewModel>
            {
                new("fa-solid fa-cubes", n.ToString("N0"), "Members", Avalonia.Media.Color.Parse("#61AFEF")),
            };
        }

        // Skips empty item lists, so two headers in a row create no empty group; the later header
        // simply replaces the earlier one.
        void Flush()
        {
            if (items.Count > 0)
            {
                groups.Add(FactGroupViewModel.From(header, items));
                items.Clear();
            }
        }
    }

    private static string KindLabel(RelNode node) => NodeLabel.For(node);

    /// <summary>
    /// Any kind not listed here, including every non-infra kind, gets the generic "Details" header.
    /// </summary>
    private static string DefaultFactHeader(string kind) => kind switch
    {
        "infra:api" => "Endpoints",
        "infra:externalapi" => "Outbound calls",
        "infra:database" => "Entities",
        "infra:ui" => "Routes",
        "infra:queue" => "Channels",
        "infra:cache" => "Caches",
        "infra:storage" => "Buckets",
        "infra:auth" => "Policies",
        "infra:jobs" => "Jobs",
        _ => "Details"
    };

    // The icon for a well-known fact section (shared with the symbol breakdown groups).
    internal static string IconForHeader(string header) => FactIcon(header);

    // The themed color and its soft 15%-alpha tint for a fact section, cached
    // per header: demanded per breakdown row while results stream in.
    internal static IBrush BrushForHeader(string header) => Accents(header).Border;
    internal static IBrush SoftForHeader(string header) => Accents(header).Soft;

    /// <summary>
    /// The first call for a header builds both brushes and stores them. Later calls return the same
    /// instances, and the soft tint reuses the base RGB with alpha 38 of 255.
    /// </summary>
    private static (IBrush Border, IBrush Soft) Accents(string header)
    {
        if (AccentCache.TryGetValue(header, out var accents))
        {
            return accents;
        }

        var color = FactColor(header);
        accents = (new ImmutableSolidColorBrush(color),
                   new ImmutableSolidColorBrush(Color.FromArgb(38, color.R, color.G, color.B)));
        AccentCache[header] = accents;
        return accents;
    }

    /// <summary>
    /// Matches the lower-cased header. "channels", "caches" and "buckets" have colors in FactColor
    /// but no entry here, so they get the generic info icon.
    /// </summary>
    private static string FactIcon(string header) => header.ToLowerInvariant() switch
    {
        "endpoints" => "fa-solid fa-plug",
        "outbound calls" => "fa-solid fa-arrow-up-right-from-square",
        "entities" => "fa-solid fa-table",
        "routes" => "fa-solid fa-route",
        "middleware" => "fa-solid fa-layer-group",
        "state" => "fa-solid fa-database",
        "entry points" => "fa-solid fa-door-open",
        "policies" => "fa-solid fa-shield-halved",
        "jobs" => "fa-solid fa-clock-rotate-left",
        _ => "fa-solid fa-circle-info"
    };

    /// <summary>
    /// The second element of each NodeStyleCatalog.Hex tuple is parsed as the color. Headers that
    /// match nothing use the "role:Plain" color.
    /// </summary>
    private static Avalonia.Media.Color FactColor(string header) => Avalonia.Media.Color.Parse(header.ToLowerInvariant() switch
    {
        "endpoints" => NodeStyleCatalog.Hex("infra:api").Item2,
        "outbound calls" => NodeStyleCatalog.Hex("infra:externalapi").Item2,
        "entities" => NodeStyleCatalog.Hex("role:Entity").Item2,
        "routes" => NodeStyleCatalog.Hex("role:Routing").Item2,
        "middleware" => NodeStyleCatalog.Hex("role:Middleware").Item2,
        "state" => NodeStyleCatalog.Hex("role:Store").Item2,
        "entry points" => NodeStyleCatalog.Hex("role:Entry").Item2,
        "channels" => NodeStyleCatalog.Hex("infra:queue").Item2,
        "caches" => NodeStyleCatalog.Hex("infra:cache").Item2,
        "buckets" => NodeStyleCatalog.Hex("infra:storage").Item2,
        "policies" => NodeStyleCatalog.Hex("infra:auth").Item2,
        "jobs" => NodeStyleCatalog.Hex("infra:jobs").Item2,
        _ => NodeStyleCatalog.Hex("role:Plain").Item2
    });

    /// <summary>
    /// Upper-cases only the first character and leaves the rest as written; an empty string is
    /// returned unchanged.
    /// </summary>
    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Takes the first run that starts with a digit and may contain commas, then strips the commas
    /// before parsing. "v2, 3 items" matches "2," and yields 2. No digits, or a number too large
    /// for int, yields null.
    /// </summary>
    private static int? LeadingCount(string s)
    {
        var m = System.Text.RegularExpressions.Regex.Match(s, @"\d[\d,]*");
        return m.Success && int.TryParse(m.Value.Replace(",", ""), out var n) ? n : null;
    }
}

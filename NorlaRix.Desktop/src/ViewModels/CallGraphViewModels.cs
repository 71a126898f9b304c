using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using NorlaRix.Core.CallGraph;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// One call site, ready for a row: its callee, the short file name, and — only when there is
/// something to flag — a tag saying the callee is external to the repository or ambiguous. Kept
/// dumb on purpose; the graph reads and the panel assembles them.
/// </summary>
public sealed class CallSiteRowViewModel
{
    public CallSiteRowViewModel(CallSite site, string repoRoot)
    {
        Name = site.Name;
        File = Path.GetFileName(site.FilePath);
        Location = $"{Display.RelativePath(site.FilePath, repoRoot)}:{site.Line}";

        // A site with no resolved symbol name counts as external, and external wins over ambiguous
        // when both would apply.
        var external = site.SymbolFullName is null;
        Tag = external ? "external" : site.IsAmbiguous ? "ambiguous" : string.Empty;
        HasTag = Tag.Length > 0;

        // Each state carries its own colour end to end — the tag pill, the accent bar on the
        // row's edge, the glyph beside the number — so an external call or an ambiguous target
        // can be spotted while scrolling, not only read.
        (var accent, Icon) = external
            ? (Color.Parse("#E06C75"), "fa-solid fa-arrow-up-right-from-square")
            : site.IsAmbiguous
                ? (Color.Parse("#E5C07B"), "fa-solid fa-code-branch")
                : (Color.Parse("#61AFEF"), "fa-solid fa-circle-dot");
        Accent = new SolidColorBrush(accent);
        // Alpha 42 of 255 gives roughly a 16% tint of the same accent, used behind the tag text.
        TagSoft = new SolidColorBrush(Color.FromArgb(42, accent.R, accent.G, accent.B));

        // Why the edge exists (empty for the unconditional majority).
        When = site.Conditions.Count > 0 ? "when " + string.Join(" ∧ ", site.Conditions.Select(c => c.Label)) : string.Empty;
        HasWhen = When.Length > 0;
    }

    public string Name { get; }
    public string File { get; }
    public string Location { get; }
    public string Tag { get; }
    public bool HasTag { get; }
    public string Icon { get; }
    public IBrush Accent { get; }
    public IBrush TagSoft { get; }
    public string When { get; }
    public bool HasWhen { get; }
}

/// <summary>One ranked row of the call-graph tab: a symbol, its count, and a bar drawn against the top of the list.</summary>
public sealed class HotspotRowViewModel
{
    public HotspotRowViewModel(CallHotspot spot, int rank, double barFraction, Color accent, string repoRoot)
    {
        Rank = rank;
        Name = spot.Name;
        // "N0" adds group separators with no decimals, so 12345 shows as "12,345" in an English
        // culture.
        CountText = spot.Count.ToString("N0");
        Location = spot.FilePath is { } path ? $"{Display.RelativePath(path, repoRoot)}:{spot.Line}" : string.Empty;
        HasLocation = Location.Length > 0;
        // The bar is a fraction of a 160-pixel track, floored at 4 so even the smallest count
        // stays visible; a fraction of 0.5 gives 80.
        BarWidth = Math.Max(BarMin, Math.Round(barFraction * BarMax));
        Accent = new SolidColorBrush(accent);
        AccentSoft = new SolidColorBrush(Color.FromArgb(42, accent.R, accent.G, accent.B));
    }

    public int Rank { get; }
    public string Name { get; }
    public string CountText { get; }
    public string Location { get; }
    public bool HasLocation { get; }

    private const double BarMin = 4;
    private const double BarMax = 160;

    /// <summary>Bar length in pixels — a fraction of the tab's own bar track, never of the window.</summary>
    public double BarWidth { get; }
    public IBrush Accent { get; }
    public IBrush AccentSoft { get; }
}

/// <summary>The call-graph tab: a metric strip plus the three hotspot lists.</summary>
public sealed class CallGraphStatsViewModel
{
    public CallGraphStatsViewModel(CallGraphStats s, string repoRoot)
    {
        // The ratio is expected in 0..1; 0.873 rounds to 87 for the tile.
        var resolvedPct = (int)Math.Round(s.ResolvedRatio * 100);
        Metrics =
        [
            new MetricTileViewModel("fa-solid fa-diagram-next", s.Callables.ToString("N0"), "Callables", Color.Parse("#61AFEF")),
            new MetricTileViewModel("fa-solid fa-arrow-right-arrow-left", s.Edges.ToString("N0"), "Call sites", Color.Parse("#98C379")),
            new MetricTileViewModel("fa-solid fa-link", $"{resolvedPct}%", "Resolved", Color.Parse("#56B6C2")),
            new MetricTileViewModel("fa-solid fa-door-open", s.RootCount.ToString("N0"), "Entry points", Color.Parse("#E5C07B")),
            new MetricTileViewModel("fa-solid fa-code-branch", s.AvgFanOut.ToString("0.0"), "Avg fan-out", Color.Parse("#C678DD")),
            new MetricTileViewModel("fa-solid fa-arrow-up-right-from-square", s.ExternalEdges.ToString("N0"), "External", Color.Parse("#E06C75")),
        ];

        MostCalled = Rank(s.MostCalled, Color.Parse("#61AFEF"), repoRoot);
        MostCalling = Rank(s.MostCalling, Color.Parse("#98C379"), repoRoot);
        ExternalTargets = Rank(s.ExternalTargets, Color.Parse("#E06C75"), repoRoot);
        // With no edges the tab shows its empty state regardless of the metric values.
        HasData = s.Edges > 0;
    }

    public IReadOnlyList<MetricTileViewModel> Metrics { get; }
    public IReadOnlyList<HotspotRowViewModel> MostCalled { get; }
    public IReadOnlyList<HotspotRowViewModel> MostCalling { get; }
    public IReadOnlyList<HotspotRowViewModel> ExternalTargets { get; }
    public bool HasData { get; }
    public bool HasMostCalled => MostCalled.Count > 0;
    public bool HasMostCalling => MostCalling.Count > 0;
    public bool HasExternalTargets => ExternalTargets.Count > 0;

    private static List<HotspotRowViewModel> Rank(IReadOnlyList<CallHotspot> spots, Color accent, string repoRoot)
    {
        // Every bar is scaled against the largest count in its own list, so the top row always
        // fills the track. An empty list yields no rows, and an all-zero list gives fraction 0
        // rather than dividing by zero.
        var max = spots.Count > 0 ? spots.Max(s => s.Count) : 1;
        // Rank is one-based and follows the order of the incoming list, which is taken as already
        // sorted.
        return spots.Select((s, i) => new HotspotRowViewModel(s, i + 1, max == 0 ? 0 : (double)s.Count / max, accent, repoRoot)).ToList();
    }
}

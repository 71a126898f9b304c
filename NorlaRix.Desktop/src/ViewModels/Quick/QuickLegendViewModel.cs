using System.Collections.Generic;
using System.Linq;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.ViewModels.Quick;

/// <summary>
/// The legend as a five-second glance behind the eye button: only the
/// entries the graph on screen can actually show. The full reference
/// is one click away on the page.
/// </summary>
public sealed class QuickLegendViewModel : QuickPanelViewModel
{
    public QuickLegendViewModel(
        HelpViewModel page,
        IReadOnlyCollection<string> kindsOnScreen,
        string title,
        System.Action close,
        System.Action promote)
        : base(title, close, promote)
    {
        // Items are filtered once at construction. Contains uses the kindsOnScreen collection's
        // own comparer.
        Items = page.Sections
            .SelectMany(s => s.Items)
            .Where(i => kindsOnScreen.Contains(i.Kind))
            .ToList();

        // Edges are listed only alongside the fallback.
        Edges = Items.Count != 0 ? System.Array.Empty<LegendEdge>() : page.Edges;
    }

    public System.Collections.Generic.IReadOnlyList<LegendItem> Items { get; }
    public System.Collections.Generic.IReadOnlyList<LegendEdge> Edges { get; }

    public bool HasItems => Items.Count > 0;

    /// <summary>Shown when the visible project has nothing to glance at.</summary>
    public bool ShowFallback => Items.Count == 0;
}

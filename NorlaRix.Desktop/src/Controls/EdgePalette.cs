using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorlaRix.Core.Relationships;

namespace NorlaRix.Desktop.Controls;

/// <summary>
/// One colour per relation kind, shared by the diagram's edges, the legend's swatches and the code
/// view's line washes, so a connection reads the same wherever it is drawn.
/// </summary>
public static class EdgePalette
{
    private static readonly Dictionary<RelationKind, Color> Colors = new()
    {
        [RelationKind.Calls] = Color.Parse("#3B82F6"),
        [RelationKind.InheritsFrom] = Color.Parse("#8B5CF6"),
        [RelationKind.Contains] = Color.Parse("#94A3B8"),
        [RelationKind.UsesType] = Color.Parse("#14B8A6"),
        [RelationKind.Touches] = Color.Parse("#F97316"),
    };

    private static readonly Dictionary<RelationKind, IBrush> Solids =
        Colors.ToDictionary(kv => kv.Key, kv => (IBrush)new ImmutableSolidColorBrush(kv.Value));

    private static readonly Dictionary<RelationKind, IBrush> Washes =
        Colors.ToDictionary(kv => kv.Key, kv => (IBrush)new ImmutableSolidColorBrush(Color.FromArgb(0x30, kv.Value.R, kv.Value.G, kv.Value.B)));

    /// <summary>The kind's line colour.</summary>
    public static IBrush Solid(RelationKind kind) => Solids.GetValueOrDefault(kind, Solids[RelationKind.Contains]);

    /// <summary>A faint fill of the same colour, for washing a line of code.</summary>
    public static IBrush Wash(RelationKind kind) => Washes.GetValueOrDefault(kind, Washes[RelationKind.Contains]);
}

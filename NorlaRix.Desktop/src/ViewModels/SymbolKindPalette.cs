/*
 * Maps each symbol kind to a fixed colour and builds solid and translucent brushes from it. Every
 * brush call returns a new brush, and kinds missing from the table get the grey fallback.
 */
using System.Collections.Generic;
using Avalonia.Media;
using NorlaRix.Core.Models;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// Brushes per <see cref="SymbolKind"/>, shared by the symbol rows and
/// the outline chips so a kind is always the same colour.
/// </summary>
internal static class SymbolKindPalette
{
    /// <summary>
    /// Several kinds share a colour: class, interface and method share one yellow, property, field
    /// and event share one blue, and Unknown and Record use the same grey as the fallback.
    /// </summary>
    private static readonly IReadOnlyDictionary<SymbolKind, Color> Colors =
        new Dictionary<SymbolKind, Color>
        {
            [SymbolKind.Unknown] = Color.Parse("#8B95A7"),
            [SymbolKind.Class] = Color.Parse("#E5C07B"),
            [SymbolKind.Struct] = Color.Parse("#56B6C2"),
            [SymbolKind.Interface] = Color.Parse("#E5C07B"),
            [SymbolKind.Enum] = Color.Parse("#D19A66"),
            [SymbolKind.Method] = Color.Parse("#E5C07B"),
            [SymbolKind.Property] = Color.Parse("#61AFEF"),
            [SymbolKind.Field] = Color.Parse("#61AFEF"),
            [SymbolKind.Event] = Color.Parse("#61AFEF"),
            [SymbolKind.Function] = Color.Parse("#98C379"),
            [SymbolKind.Namespace] = Color.Parse("#C678DD"),
            [SymbolKind.Module] = Color.Parse("#C678DD"),
            [SymbolKind.Delegate] = Color.Parse("#56B6C2"),
            [SymbolKind.Record] = Color.Parse("#8B95A7"),
        };

    private static readonly Color Fallback = Color.Parse("#8B95A7");

    public static Color ColorFor(SymbolKind kind)
        => Colors.TryGetValue(kind, out var c) ? c : Fallback;

    public static IBrush BrushFor(SymbolKind kind) => new SolidColorBrush(ColorFor(kind));

    public static IBrush SoftBrushFor(SymbolKind kind)
    {
        var c = ColorFor(kind);
        // Alpha 38 of 255 is about 15% opacity, the same wash level the language chips use.
        return new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B));
    }
}

/*
 * Shapes one code symbol for the list, computing every display value once in the constructor. The
 * kind appears as its lowercased enum name, such as "method", and the location as a repo-relative
 * path plus start line, such as src/A.cs:12.
 */
using Avalonia.Media;
using NorlaRix.Core.Models;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>One symbol row, already shaped for the list.</summary>
public sealed class SymbolRowViewModel
{
    public CodeSymbol Symbol { get; }

    public SymbolRowViewModel(CodeSymbol symbol, string repoRoot)
    {
        Symbol = symbol;
        KindText = symbol.Kind.ToString().ToLowerInvariant();
        Name = symbol.Name;
        FullName = symbol.FullName;
        Location = $"{Display.RelativePath(symbol.FilePath, repoRoot)}:{symbol.StartLine}";
        // Both brushes come from the shared palette, so a kind matches its outline chip colour.
        KindBrush = SymbolKindPalette.BrushFor(symbol.Kind);
        KindSoftBrush = SymbolKindPalette.SoftBrushFor(symbol.Kind);
    }

    public string KindText { get; }
    public string Name { get; }
    public string FullName { get; }
    public string Location { get; }
    public IBrush KindBrush { get; }
    public IBrush KindSoftBrush { get; }
}

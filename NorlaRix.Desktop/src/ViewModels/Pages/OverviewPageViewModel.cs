using System.Collections.Generic;
using NorlaRix.Core.Relationships;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>One row of the overview impact card: a coloured dot, a label and a count.</summary>
public sealed record OverviewChipRow(string Label, string Count, IBrush Accent, IBrush Soft)
{
    /// <summary>Builds a row from hex colours so callers stay free of <c>Avalonia.Media</c>.</summary>
    public static OverviewChipRow FromHex(string label, string count, string accentHex, string softHex) =>
        new(label, count,
            new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(accentHex)),
            new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(softHex)));
}

/// <summary>One row of the "most depended upon" card.</summary>
public sealed record OverviewHubRow(string Name, string RelativePath, string DependentsText);

/// <summary>
/// A piece of the overview count line: its text, the symbol drawn before it and its accent colour.
/// </summary>
public sealed record OverviewCountPart(string Text, string Icon, IBrush Accent)
{
    /// <summary>True when <see cref="Icon"/> is an actual symbol rather than the empty string.</summary>
    public bool HasIcon => Icon.Length > 0;

    /// <summary>Builds a part whose accent follows a git change status.</summary>
    public static OverviewCountPart For(string text, string icon, ChangeStatus status) =>
        new(text, icon, new ImmutableSolidColorBrush(GitChangeColors.Color(status)));
}

/// <summary>One entry of the graph legend: a shape and its definition.</summary>
/// <param name="Kind">Which graph shape the entry names.</param>
/// <param name="ShapeKind">Kind id of the shape drawn for the entry.</param>
/// <param name="Fill">Shape fill.</param>
/// <param name="Stroke">Shape outline.</param>
/// <param name="Icon">Glyph drawn inside the shape.</param>
/// <param name="Chip">Status-chip value.</param>
/// <param name="Name">Entry name.</param>
/// <param name="Definition">One-sentence definition.</param>
public sealed record LegendItem(string Kind, string ShapeKind, IBrush Fill, IBrush Stroke, string Icon, string Chip, string Name, string Definition);

/// <summary>One entry of the graph legend: an edge kind and its definition.</summary>
public sealed record LegendEdge(IBrush Color, bool Dashed, string Name, string Definition, IBrush? Accent = null);

/// <summary>A titled group of graph-legend entries.</summary>
public sealed record LegendSection(string Title, string Subtitle, IReadOnlyList<LegendItem> Items);

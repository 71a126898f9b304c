/*
 * Groups fact rows under one header, parsing each raw line with that header, and derives the
 * group's icon and accent brushes from the header through NodeDetailsViewModel.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;

namespace NorlaRix.Desktop.ViewModels;

public sealed record FactGroupViewModel(
    string Header,
    IReadOnlyList<FactRowViewModel> Items)
{
    public static FactGroupViewModel From(string header, IEnumerable<string> lines) =>
        new(header, lines.Select(l => FactRowViewModel.Parse(l, header)).ToList());

    public string Icon => NodeDetailsViewModel.IconForHeader(Header);
    public IBrush Accent => NodeDetailsViewModel.BrushForHeader(Header);
    public IBrush AccentSoft => NodeDetailsViewModel.SoftForHeader(Header);

    /// <summary>
    /// "N0" uses the current culture's group separators and no decimals, so 1234 items shows as
    /// "1,234" under en-US.
    /// </summary>
    public string CountText => Items.Count.ToString("N0");
}

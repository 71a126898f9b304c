/*
 * Lays out a two-pane symbol browser in code, with a query box and match list on the left and the
 * chosen symbol's detail on the right. Typing writes Query back two-way, and the list selection
 * writes Selected back, both bound by name to the data context. The detail pane trades places with
 * a placeholder according to HasSelection.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Desktop.ViewModels;

using static NorlaRix.Desktop.Views.ViewParts;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

/// <summary>The Symbols tab over <see cref="ViewModels.Pages.SymbolsTabViewModel"/>: the search, the matches, the chosen symbol's definition and references.</summary>
public sealed class SymbolsTab : UserControl
{
    public SymbolsTab()
    {
        var search = new TextBox { Margin = new Thickness(0, 0, 0, 10) };
        search.Bind(TextBox.TextProperty, new Binding("Query") { Mode = BindingMode.TwoWay });
        search[!TextBox.WatermarkProperty] = new DynamicResourceExtension("Search_Watermark");

        var results = new ListBox
        {
            ItemTemplate = new FuncDataTemplate<SymbolRowViewModel>((_, _) =>
            {
                // The kind label takes its colour from the row's KindBrush.
                var kind = Bound("KindText", 10.5);
                kind.Bind(TextBlock.ForegroundProperty, new Binding("KindBrush"));
                var location = Bound("Location", 11);
                location.Classes.Add("muted");
                return new StackPanel { Spacing = 1, Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { kind, Bound("Name", 13) } }, location } };
            }),
        };
        results.Bind(ItemsControl.ItemsSourceProperty, new Binding("Results"));
        results.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("Selected") { Mode = BindingMode.TwoWay });
        // The no-match note shows on ShowNoResults and is docked under the search box, above the
        // list.
        var none = Visible(Text("Files_NoMatches", "muted"), "ShowNoResults");

        // The detail pane and the empty note use opposite flags, so one of them shows.
        var detail = Visible(new StackPanel { Spacing = 8 }, "HasSelection");
        detail.Children.Add(Bound("Selected.FullName", 15));
        var definition = Bound("Definition", 12);
        definition.Classes.Add("mono");
        detail.Children.Add(definition);
        detail.Children.Add(Text("Detail_ReferencedBy", "label"));
        var references = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ReferenceRowViewModel>((_, _) =>
            {
                var location = Bound("Location", 11.5);
                location.Classes.Add("mono");
                var from = Bound("From", 11);
                from.Classes.Add("muted");
                return new StackPanel { Margin = new Thickness(0, 3), Children = { location, from } };
            }),
        };
        references.Bind(ItemsControl.ItemsSourceProperty, new Binding("References"));
        detail.Children.Add(references);
        var empty = Visible(Text("Detail_Empty", "muted"), "!HasSelection");

        var left = new DockPanel { Margin = new Thickness(18, 10, 9, 18) };
        DockPanel.SetDock(search, Dock.Top);
        DockPanel.SetDock(none, Dock.Top);
        left.Children.Add(search);
        left.Children.Add(none);
        // Added last, the list fills the space the two docked controls leave, since a DockPanel
        // fills with its last child by default.
        left.Children.Add(results);
        // The 9px inner margins of the two panes add up to the 18px outer margin, so the gap
        // between panes matches the edges.
        var right = new ScrollViewer { Margin = new Thickness(9, 10, 18, 18), Content = new StackPanel { Children = { empty, detail } } };
        Grid.SetColumn(right, 1);
        Content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Children = { left, right } };
    }

    /// <summary>
    /// Takes a font size instead of a style class and always wraps.
    /// </summary>
    private static TextBlock Bound(string path, double size)
    {
        var text = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

}

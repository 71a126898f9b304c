/*
 * Builds in code the visual tree for one group of facts: a header row with an icon tile, a title
 * and a count badge, then a list whose rows come from BuildFactRow. None of the bindings names a
 * source, so each one resolves against the DataContext the returned control inherits. The
 * serviceProvider is used only to build the rows.
 */
using NorlaRix.Desktop.ViewModels;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;

using System;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer
{
    public partial class RelationshipsTab : UserControl
    {
        private partial class FactTemplates
        {
            public static object BuildFactGroup(IServiceProvider serviceProvider)
            {
                // Spacing of 8 sits between the header grid and the item list, and the bottom
                // margin of 12 separates one group from the next.
                var root = new StackPanel();
                root.Spacing = 8.0;
                root.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);

                var grid = new Grid();
                root.Children.Add(grid);
                // Auto, Star, Auto gives the icon and the badge their natural widths and leaves
                // the rest to the header. A long header is then cut with an ellipsis instead of
                // pushing the badge out of view.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                };
                grid.Margin = new Thickness(0.0, 0.0, 0.0, 7.0);

                var iconBorder = new Border();
                grid.Children.Add(iconBorder);
                Grid.SetColumn(iconBorder, 0);
                iconBorder.Width = 26.0;
                iconBorder.Height = 26.0;
                iconBorder.CornerRadius = new CornerRadius(7.0, 7.0, 7.0, 7.0);
                iconBorder.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
                // AccentSoft fills the tile and Accent draws its border. Accent also colours the
                // icon and the count text, so one pair of values tints the whole header.
                iconBorder.Bind(Border.BackgroundProperty, new Binding("AccentSoft"));
                iconBorder.Bind(Border.BorderBrushProperty, new Binding("Accent"));
                iconBorder.BorderThickness = new Thickness(1.2, 1.2, 1.2, 1.2);

                var icon = new global::Projektanker.Icons.Avalonia.Icon();
                iconBorder.Child = icon;
                icon.Bind(global::Projektanker.Icons.Avalonia.Icon.ValueProperty, new Binding("Icon"));
                icon.FontSize = 11.0;
                icon.Bind(global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new Binding("Accent"));
                icon.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
                icon.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;

                var headerText = new TextBlock();
                grid.Children.Add(headerText);
                Grid.SetColumn(headerText, 1);
                headerText.Bind(TextBlock.TextProperty, new Binding("Header"));
                headerText.FontSize = 12.5;
                headerText.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                // The foreground follows the TextPrimaryBrush resource and updates if that
                // resource changes, instead of being read once.
                headerText.Bind(TextBlock.ForegroundProperty, headerText.GetResourceObservable("TextPrimaryBrush"));
                headerText.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
                headerText.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;

                var countBadge = new Border();
                grid.Children.Add(countBadge);
                Grid.SetColumn(countBadge, 2);
                countBadge.Bind(Border.BackgroundProperty, new Binding("AccentSoft"));
                countBadge.CornerRadius = new CornerRadius(5.0, 5.0, 5.0, 5.0);
                countBadge.Padding = new Thickness(7.0, 2.0, 7.0, 2.0);
                countBadge.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;

                var countText = new TextBlock();
                countBadge.Child = countText;
                countText.Bind(TextBlock.TextProperty, new Binding("CountText"));
                // The "mono" class lets any style that selects that class apply to the count text.
                countText.Classes.Add("mono");
                countText.FontSize = 10.5;
                countText.FontWeight = global::Avalonia.Media.FontWeight.SemiBold;
                countText.Bind(TextBlock.ForegroundProperty, new Binding("Accent"));

                var itemsControl = new ItemsControl();
                root.Children.Add(itemsControl);
                itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
                // The template matches items of type FactRowViewModel and builds a new control for
                // each one through BuildFactRow. It ignores the row and nameScope arguments. The
                // row's bindings then resolve against the item the ItemsControl sets as its
                // DataContext.
                itemsControl.ItemTemplate = new FuncDataTemplate<FactRowViewModel>(
                    (row, nameScope) => (Control)BuildFactRow(serviceProvider));

                return root;
            }
        }
    }
}

/*
 * Code-behind for a project overview tab that asks its view model to reload when a data context
 * without an overview is attached. It also builds, in code, a list row showing a wrapped label
 * beside a badge with a percentage, whose style classes follow a level value.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Desktop.Converters;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class OverviewTab : UserControl
{
    public OverviewTab() => InitializeComponent();

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Reloads only while no overview is held, so switching back to a view model that already
        // holds data keeps it instead of fetching again.
        if (DataContext is OverviewTabViewModel { Overview: null } vm)
            vm.Reload();
    }

    /// <summary>
    /// The bindings below name only a path, so they resolve against whatever data context the
    /// returned row inherits, which must expose Label, Level and Percent.
    /// </summary>
    private static Control BuildLevelRow()
    {
        var row = new Border();
        row.Classes.Add("rowline");

        // The star column takes the remaining width so long labels wrap, while the auto column is
        // sized to the badge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            }
        };
        row.Child = grid;

        var label = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
        grid.Children.Add(label);

        var badge = new Border { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(badge, 1);
        badge.Classes.Add("tone");
        // Each of high, medium and low becomes a badge class whenever StrEqConverter, given that
        // name as parameter, turns Level into true.
        foreach (var level in new[] { "high", "medium", "low" })
        {
            var levelBinding = new Binding("Level")
            {
                Converter = StrEqConverter.Instance,
                ConverterParameter = level
            };
            badge.BindClass(level, levelBinding, null);
        }
        grid.Children.Add(badge);

        var percent = new TextBlock { FontSize = 11 };
        percent.Classes.Add("mono");
        // A Percent of 42 is shown as "42%".
        percent.Bind(TextBlock.TextProperty, new Binding("Percent") { StringFormat = "{0}%" });
        badge.Child = percent;

        return row;
    }
}

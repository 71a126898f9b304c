/*
 * Builds the tree row visuals for the relationships tab in code, as a Grid made from marker, label
 * and detail helpers, plus a lock icon in the lockable variant. Each helper pins its control to a
 * fixed grid column and binds by path (MarkerBrush, Label, Detail, IsLocked) to whatever
 * DataContext the row later receives. So the column definitions of each row must cover the
 * helpers' column indices.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class RelationshipsTab : UserControl
{
    /// <summary>
    /// Tree row with a coloured marker, the node label, a muted detail and
    /// a lock icon shown when the node is locked.
    /// </summary>
    private static Control BuildLockableRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };

        grid.Children.Add(BuildMarker());
        grid.Children.Add(BuildLabel());
        grid.Children.Add(BuildDetail());

        var lockIcon = new Icon
        {
            Value = "fa-solid fa-lock",
            FontSize = 9,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(lockIcon, 3);
        // A dynamic resource lets the icon colour follow later resource changes instead of being
        // fixed when the row is built.
        lockIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));
        // When IsLocked is false the icon is hidden and its Auto column collapses to zero width,
        // so unlocked rows line up like BuildRow output.
        lockIcon.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
        grid.Children.Add(lockIcon);

        return grid;
    }

    /// <summary>
    /// Tree row with a coloured marker, the node label and a muted detail.
    /// </summary>
    private static Control BuildRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };

        grid.Children.Add(BuildMarker());
        grid.Children.Add(BuildLabel());
        grid.Children.Add(BuildDetail());

        return grid;
    }

    private static Border BuildMarker()
    {
        var marker = new Border
        {
            Width = 9,
            Height = 9,
            CornerRadius = new CornerRadius(2.5),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(marker, 0);
        marker.Bind(Border.BackgroundProperty, new Binding("MarkerBrush"));
        return marker;
    }

    private static TextBlock BuildLabel()
    {
        // The label sits in the star column and takes the leftover width, and the ellipsis trims
        // long labels so the marker and detail stay visible.
        var label = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        return label;
    }

    private static TextBlock BuildDetail()
    {
        var detail = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // Colour and font for the detail come from styles that match these classes, not from
        // properties set here.
        detail.Classes.Add("muted");
        detail.Classes.Add("mono");
        return detail;
    }
}

/*
 * Builds one row of the file list as a three-column grid holding a type label, a relative path and
 * a size text. Each text binds by property name to whatever DataContext the row receives, so the
 * same layout serves every file item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class FilesExplorerView : UserControl
{
    // Row layout for a single file entry in the list.
    internal static Control BuildFileRow()
    {
        // Only the middle column is star-sized, so the path takes whatever width the type and size
        // columns leave.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 3, 0, 3)
        };

        var typeLabel = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 62
        };
        Grid.SetColumn(typeLabel, 0);
        // This binding has no source, so it resolves against the row's inherited DataContext.
        typeLabel.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
        typeLabel.Classes.Add("mono");
        // Reading the brush through a resource observable lets the color follow resource changes,
        // such as a theme switch.
        typeLabel.Bind(TextBlock.ForegroundProperty, typeLabel.GetResourceObservable("AccentBrush"));
        row.Children.Add(typeLabel);

        var path = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(path, 1);
        path.Bind(TextBlock.TextProperty, new Binding("RelativePath"));
        path.Bind(TextBlock.ForegroundProperty, path.GetResourceObservable("TextSecondaryBrush"));
        row.Children.Add(path);

        var detail = new TextBlock
        {
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        detail.Classes.Add("muted");
        // The size text's tooltip shows the full path.
        detail.Bind(ToolTip.TipProperty, new Binding("FullPath"));
        row.Children.Add(detail);

        return row;
    }
}

/*
 * Builds, in code, a clickable row that shows an item's icon, name, extension badge and directory,
 * and sends the item's RelativePath to a reveal command. Plain bindings resolve against the row's
 * own data context, while the command comes from the data context of the nearest enclosing
 * UserControl. Brushes and the tooltip use dynamic resources, so they follow resource changes at
 * runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class FilesExplorerView : UserControl
{
    /// <summary>
    /// Static and stateless, so each call returns a new control tree and one row can be built per
    /// item.
    /// </summary>
    private static Control BuildRevealLinkRow()
    {
        var button = new Button();
        button.Classes.Add("linkrow");
        // The row's own DataContext is the item, so the command is found by walking up to the
        // closest UserControl and reading its DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.RevealInTreeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("RelativePath"));
        button.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Files_RevealHint"));

        var stackPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8d
        };
        // Children are laid out left to right as icon, name, badge and directory, 8 units apart.
        button.Content = stackPanel;

        var icon = new Icon
        {
            FontSize = 12d,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(Icon.ValueProperty, new Binding("Icon"));
        icon.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new Binding("IconBrush"));
        stackPanel.Children.Add(icon);

        var nameText = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
        stackPanel.Children.Add(nameText);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(4d, 4d, 4d, 4d),
            Padding = new Thickness(5d, 1d, 5d, 1d),
            VerticalAlignment = VerticalAlignment.Center
        };
        badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush"));
        stackPanel.Children.Add(badge);

        var badgeText = new TextBlock
        {
            FontSize = 9.5
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Extension"));
        badgeText.Classes.Add("mono");
        badgeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));
        badge.Child = badgeText;

        var directoryText = new TextBlock
        {
            FontSize = 10.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        directoryText.Bind(TextBlock.TextProperty, new Binding("Directory"));
        directoryText.Classes.Add("muted");
        // When HasDirectory is false, the directory text is hidden and drops out of layout.
        directoryText.Bind(Visual.IsVisibleProperty, new Binding("HasDirectory"));
        directoryText.TextTrimming = TextTrimming.CharacterEllipsis;
        stackPanel.Children.Add(directoryText);

        return button;
    }
}

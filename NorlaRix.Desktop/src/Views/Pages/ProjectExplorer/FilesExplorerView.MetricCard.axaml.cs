/*
 * Builds the summary card controls for FilesExplorerView in code instead of markup. Each card is a
 * vertical stack: a header row holding a tinted icon tile and a large value, with a small label
 * below it. Every text, icon and accent colour is bound by path, so the card must sit under a
 * DataContext that exposes those properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class FilesExplorerView : UserControl
{
    /// <summary>
    /// Builds one summary card from code alone; every shown value comes from bindings on the
    /// DataContext (Icon, AccentSoft, Accent, Value, Label), so the card takes whatever
    /// item it is placed on.
    /// </summary>
    private static Control BuildMetricCard()
    {
        var card = new Border
        {
            Margin = new Thickness(0)
        };
        // Apart from the zero margin, the card's look comes from whatever styles match the metric
        // class.
        card.Classes.Add("metric");

        var content = new StackPanel
        {
            Spacing = 8
        };
        card.Child = content;

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9
        };
        content.Children.Add(header);

        var iconTile = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(7)
        };
        // The tile takes the soft accent while the glyph inside uses Accent, so both are tinted
        // from the same item.
        iconTile.Bind(Border.BackgroundProperty, new Binding("AccentSoft"));
        header.Children.Add(iconTile);

        var icon = new Icon
        {
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(Icon.ValueProperty, new Binding("Icon"));
        icon.Bind(Icon.ForegroundProperty, new Binding("Accent"));
        iconTile.Child = icon;

        var valueText = new TextBlock
        {
            FontSize = 21,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        valueText.Classes.Add("mono");
        valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
        // A resource observable, rather than a one-time lookup, lets the value's colour follow
        // changes to TextPrimaryBrush, such as a theme switch.
        valueText.Bind(TextBlock.ForegroundProperty, valueText.GetResourceObservable("TextPrimaryBrush"));
        header.Children.Add(valueText);

        var labelText = new TextBlock
        {
            FontSize = 11
        };
        labelText.Classes.Add("muted");
        labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
        // The label goes into the outer stack, so it sits under the whole header row rather than
        // beside the value.
        content.Children.Add(labelText);

        return card;
    }
}

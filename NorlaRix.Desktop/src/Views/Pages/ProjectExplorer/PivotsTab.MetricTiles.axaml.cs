/*
 * Builds, in code, the items panel and per-item card used to show metric tiles, and the two
 * internal builders return fresh controls from these shared static templates. Each card takes its
 * icon, accent, value and label from bindings on its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorlaRix.Desktop.Controls;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer
{
public partial class PivotsTab : UserControl
{
/* ---------- metric cards ---------- */
internal static Panel BuildMetricTilesPanel() => MetricsItemsPanel.Build()!;

/// <summary>
/// Passes null as the data, so the card's bindings resolve against whatever DataContext it inherits
/// once placed.
/// </summary>
internal static Control BuildMetricTile() => MetricCardTemplate.Build(null)!;

private static readonly ITemplate<Panel?> MetricsItemsPanel = new FuncTemplate<Panel?>(() =>
{
    var panel = new ResponsiveWrapPanel();
    // Template priority lets local values set on the panel later still win over these defaults.
    panel.SetValue(ResponsiveWrapPanel.MinItemWidthProperty, 140d, BindingPriority.Template);
    panel.SetValue(ResponsiveWrapPanel.ItemSpacingProperty, 10d, BindingPriority.Template);
    return panel;
});

/// <summary>
/// The item type is object, so the names Icon, Accent, Value and Label are looked up at runtime on
/// whatever item arrives.
/// </summary>
private static readonly IDataTemplate MetricCardTemplate = new FuncDataTemplate<object>((_, _) =>
{
    var card = new Border { Margin = new Thickness(0), MinWidth = 96 };
    card.Classes.Add("metric");

    var content = new StackPanel { Spacing = 6 };
    card.Child = content;

    var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    content.Children.Add(header);

    var icon = new Icon { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
    icon.Bind(Icon.ValueProperty, new Binding("Icon"));
    icon.Bind(TemplatedControl.ForegroundProperty, new Binding("Accent"));
    header.Children.Add(icon);

    var value = new TextBlock { FontSize = 17, FontWeight = FontWeight.SemiBold };
    value.Bind(TextBlock.TextProperty, new Binding("Value"));
    value.Classes.Add("mono");
    // The resource observable keeps the brush in step if TextPrimaryBrush is replaced, such as on
    // a theme change.
    value.Bind(TextBlock.ForegroundProperty, value.GetResourceObservable("TextPrimaryBrush"));
    header.Children.Add(value);

    var label = new TextBlock { FontSize = 10.5 };
    label.Bind(TextBlock.TextProperty, new Binding("Label"));
    label.Classes.Add("muted");
    content.Children.Add(label);

    return card;
});
}
}

/*
 * Builds, in code, the visual for one dead-code finding: a header row with a severity badge, the
 * name, the path and an optional kind badge, then a "resolved elsewhere" badge and a monospace
 * code preview. Data bindings read properties of the inherited DataContext item. Theme colours and
 * localized strings come through dynamic resource lookups, so they follow resource changes at
 * runtime.
 */
#pragma warning disable CL0002
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class DeadCodeTab : UserControl
{
    /// <summary>
    /// Each call builds a new, unshared control tree. None of the bindings sets a source, so they
    /// resolve against whatever DataContext the returned root inherits. If the item lacks a bound
    /// property, that part stays empty.
    /// </summary>
    internal static Control BuildDeadCodeItem()
    {
        var severityText = new TextBlock
        {
            FontSize = 9,
            FontWeight = FontWeight.SemiBold
        };
        severityText.Classes.Add("mono");
        // Badge text and its colour both come from the item, so they stay in step for every
        // severity.
        severityText.Bind(TextBlock.TextProperty, new Binding("Severity"));
        severityText.Bind(TextBlock.ForegroundProperty, new Binding("SeverityForegroundBrush"));

        var severityBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = severityText
        };
        // The badge background is bound separately from the text foreground, so the item supplies
        // both brushes.
        severityBadge.Bind(Border.BackgroundProperty, new Binding("SeverityBrush"));

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // DynamicResourceExtension looks up a resource key rather than an item property, and
        // follows that resource if it changes, such as on a theme switch.
        nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));

        var pathText = new TextBlock
        {
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        pathText.Classes.Add("muted");
        pathText.Bind(TextBlock.TextProperty, new Binding("DisplayPath"));

        var kindText = new TextBlock
        {
            FontSize = 8.5,
            FontWeight = FontWeight.Bold
        };
        kindText.Classes.Add("mono");
        kindText.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
        kindText.Bind(TextBlock.ForegroundProperty, new Binding("KindForegroundBrush"));

        var kindBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = kindText
        };
        kindBadge.Bind(Border.BackgroundProperty, new Binding("KindBrush"));
        // The kind badge is hidden whenever the item's HasKind is false.
        kindBadge.Bind(Visual.IsVisibleProperty, new Binding("HasKind"));

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9
        };
        header.Children.Add(severityBadge);
        header.Children.Add(nameText);
        header.Children.Add(pathText);
        header.Children.Add(kindBadge);

        var resolvedText = new TextBlock
        {
            FontSize = 8,
            FontWeight = FontWeight.Bold
        };
        resolvedText.Classes.Add("mono");
        // The text comes from a resource key rather than the item, so the label follows the active
        // string resources.
        resolvedText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("DeadCode_ResolvedElsewhere"));
        resolvedText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));

        var resolvedBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = resolvedText
        };
        resolvedBadge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CodeBackgroundBrush"));
        // The badge shows only while the item's IsResolved is true.
        resolvedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsResolved"));
        resolvedBadge.Bind(ToolTip.TipProperty, new DynamicResourceExtension("DeadCode_ResolvedElsewhereHint"));

        var previewText = new TextBlock
        {
            FontSize = 10.5
        };
        previewText.Classes.Add("mono");
        previewText.Classes.Add("muted");
        previewText.Bind(TextBlock.TextProperty, new Binding("CodeBodyPreview"));

        // The hand cursor only changes the pointer; no click handling is attached in this method.
        var root = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(4, 6, 4, 6),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The header, resolved badge and preview stack top to bottom, 3 units apart.
        root.Children.Add(header);
        root.Children.Add(resolvedBadge);
        root.Children.Add(previewText);
        return root;
    }
}

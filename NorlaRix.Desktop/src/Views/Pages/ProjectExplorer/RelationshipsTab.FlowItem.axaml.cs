/*
 * Builds the flow trail's row of step items in code rather than markup. The items panel lays the
 * steps out horizontally, and the data template builds each step. Each step reads Label, IsCurrent
 * and Id from its data item. When IsCurrent is true, the step shows a bold plain label. Otherwise
 * it shows a link button followed by a chevron. The link passes the step's Id to
 * FlowNavigateCommand on the nearest UserControl's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;
using NorlaRix.Core.Models;
using NorlaRix.Semantic;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class RelationshipsTab : UserControl
{
    /// <summary>
    /// Each use of this shared static template calls the factory, so every host gets its own new
    /// horizontal panel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> FlowItemsPanelTemplate = new(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        VerticalAlignment = VerticalAlignment.Center
    });

    /// <summary>
    /// The data and index arguments are ignored, and the built controls reach the item only through
    /// bindings on the DataContext the host assigns.
    /// </summary>
    private static readonly FuncDataTemplate<object> FlowItemTemplate = new((_, _) => BuildFlowItem());

    private static Control BuildFlowItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Current step: plain, non-clickable label
        var currentText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        currentText.Bind(TextBlock.TextProperty, new Binding("Label"));
        currentText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
        // IsCurrent and its negation on the link and chevron make the label and link mutually
        // exclusive. FallbackValue false means that if IsCurrent cannot be resolved, neither one
        // shows.
        currentText.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent") { FallbackValue = false });
        panel.Children.Add(currentText);

        // Earlier step: link that navigates back to it
        var linkButton = new Button
        {
            Padding = new Thickness(4, 1, 4, 1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        linkButton.Bind(Visual.IsVisibleProperty, new Binding("!IsCurrent") { FallbackValue = false });
        // The search climbs to the nearest UserControl ancestor because the command is on the
        // view's model, not on the step item.
        linkButton.Bind(Button.CommandProperty, new Binding("DataContext.FlowNavigateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        linkButton.Bind(Button.CommandParameterProperty, new Binding("Id"));

        var linkText = new TextBlock
        {
            FontSize = 12
        };
        linkText.Bind(TextBlock.TextProperty, new Binding("Label"));
        linkText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));
        linkButton.Content = linkText;
        panel.Children.Add(linkButton);

        var chevron = new Icon
        {
            Value = "fa-solid fa-chevron-right",
            FontSize = 8,
            Margin = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        chevron.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
        // The current step gets no chevron after it.
        chevron.Bind(Visual.IsVisibleProperty, new Binding("!IsCurrent") { FallbackValue = false });
        panel.Children.Add(chevron);

        return panel;
    }
}

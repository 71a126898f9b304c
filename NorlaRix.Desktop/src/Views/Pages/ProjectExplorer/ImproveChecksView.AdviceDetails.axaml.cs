/*
 * Builds the advice details UI in code rather than markup, so every value arrives through bindings
 * resolved against whatever DataContext each control inherits. BuildAdviceDetails stacks the
 * item's description above an ItemsControl bound to Evidence, and that list's template calls
 * BuildEvidenceRow once per item. Each row binds to its own evidence item. Its Hide button instead
 * reaches up to the nearest UserControl ancestor's DataContext for the command.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

/// <summary>
/// The inline advice list: each advice item's description (wrapped) and its
/// supporting code elements (name truncated via an ellipsis with a tooltip), each
/// with a Hide (X) button at the top-right. The Hide X runs the owning view's
/// DismissItemCommand with the element item as the command parameter.
/// </summary>
public partial class ImproveChecksView : UserControl
{
    /// <summary>
    /// Expects a DataContext exposing Description, HasDescription and Evidence; the controls are
    /// built empty and filled when that context arrives.
    /// </summary>
    internal static Control BuildAdviceDetails()
    {
        var panel = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 0, 0, 7)
        };

        var description = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 620,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Classes.Add("muted");
        // FallbackValue false keeps the description hidden whenever HasDescription cannot be
        // resolved, for example before a DataContext is set.
        description.Bind(Visual.IsVisibleProperty, new Binding("HasDescription") { FallbackValue = false });
        panel.Children.Add(description);

        var evidence = new ItemsControl();
        evidence.Bind(ItemsControl.ItemsSourceProperty, new Binding("Evidence"));
        // The template ignores the data argument because the ItemsControl assigns each item as the
        // row's DataContext, and the row's bindings resolve against it.
        evidence.ItemTemplate = new FuncDataTemplate<AdviceEvidenceViewModel>((_, _) => BuildEvidenceRow());
        panel.Children.Add(evidence);

        return panel;
    }

    internal static Control BuildEvidenceRow()
    {
        // The "*" column takes whatever width the Auto button column leaves, which bounds the text
        // column so the element's ellipsis trimming can take effect.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 2)
        };

        var texts = new StackPanel { Spacing = 2 };
        Grid.SetColumn(texts, 0);
        grid.Children.Add(texts);

        var element = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        element.Bind(TextBlock.TextProperty, new Binding("Element"));
        element.Classes.Add("mono");
        element.Bind(ToolTip.TipProperty, new Binding("ElementPath"));
        // A resource observable rather than a one-time lookup lets the brush follow theme or
        // resource changes after the row is built.
        element.Bind(TextBlock.ForegroundProperty, element.GetResourceObservable("AccentBrush"));
        element.Bind(Visual.IsVisibleProperty, new Binding("HasElement") { FallbackValue = false });
        texts.Children.Add(element);

        var note = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 620,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Classes.Add("muted");
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote") { FallbackValue = false });
        texts.Children.Add(note);

        var dismiss = new Button
        {
            VerticalAlignment = VerticalAlignment.Top,
            Content = new Icon
            {
                Value = "fa-solid fa-xmark",
                FontSize = 10
            }
        };
        Grid.SetColumn(dismiss, 1);
        dismiss.Classes.Add("icon");
        dismiss.Bind(Visual.IsVisibleProperty, new Binding("CanDismiss") { FallbackValue = false });
        dismiss.Bind(AutomationProperties.NameProperty, dismiss.GetResourceObservable("Improve_DismissItem_Hint"));
        dismiss.Bind(ToolTip.TipProperty, dismiss.GetResourceObservable("Improve_DismissItem_Hint"));
        // FindAncestor stops at the nearest UserControl, so a row nested inside another
        // UserControl would bind to that control's DataContext instead.
        dismiss.Bind(Button.CommandProperty, new Binding("DataContext.DismissItemCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // "." passes the row's own DataContext, the evidence item, as the command parameter.
        dismiss.Bind(Button.CommandParameterProperty, new Binding("."));
        grid.Children.Add(dismiss);

        return grid;
    }
}

/*
 * Builds the project explorer page in code and binds everything by path to the inherited
 * DataContext. The layout is a horizontal row of tab buttons, a status row with the status text
 * and an indexing bar with its cancel button, and below them the selected tab's content. Each tab
 * button binds its icon, label and "active" class to its own ExplorerTab item. To switch tabs it
 * reaches up to the view's DataContext for SelectTabCommand and passes the tab itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using NorlaRix.Desktop.ViewModels.Pages;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages;

/// <summary>
/// The project explorer's host over <see cref="ProjectExplorerViewModel"/>: the tab strip, the
/// indexing progress with its cancel, and the selected tab's view.
/// </summary>
public sealed class ProjectExplorerView : UserControl
{
    public ProjectExplorerView()
    {
        var tabs = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 }),
            ItemTemplate = new FuncDataTemplate<ExplorerTab>((_, _) => TabButton()),
            Margin = new Thickness(16, 8, 16, 0),
        };
        // Tabs comes from the DataContext, and each item is drawn by TabButton through the item
        // template.
        tabs.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tabs"));

        var bar = new ProgressBar { Width = 220, Height = 4, VerticalAlignment = VerticalAlignment.Center };
        bar.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
        var status = new TextBlock { Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.NoWrap };
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        var cancel = new Button { Classes = { "ghost" } };
        cancel[!ContentControl.ContentProperty] = new DynamicResourceExtension("Dialog_Cancel");
        cancel.Bind(Button.CommandProperty, new Binding("CancelIndexingCommand"));
        var busy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { bar, cancel } };
        // IsBusy shows or hides the bar and the cancel button together, while the status text
        // stays visible either way.
        busy.Bind(IsVisibleProperty, new Binding("IsBusy"));
        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(18, 6), Children = { status, busy } };

        var page = new ContentControl();
        // The path goes through SelectedTab, so changing the selection swaps the page shown.
        page.Bind(ContentProperty, new Binding("SelectedTab.Content"));

        var root = new DockPanel();
        DockPanel.SetDock(tabs, Dock.Top);
        DockPanel.SetDock(statusRow, Dock.Top);
        // The order of these adds matters: DockPanel fills the remaining space with its last child
        // by default, so the page must come last, under the two rows docked to the top.
        root.Children.Add(tabs);
        root.Children.Add(statusRow);
        root.Children.Add(page);
        Content = root;
    }

    private static Control TabButton()
    {
        var icon = new Icon { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(Icon.ValueProperty, new Binding("Icon"));
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        var button = new Button
        {
            Classes = { "lang" },
            Padding = new Thickness(12, 6),
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Children = { icon, label } },
        };
        button.BindClass("active", new Binding("IsSelected"), null);
        // The button's own DataContext is its tab, so the command is looked up on the DataContext
        // of the enclosing ProjectExplorerView instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectTabCommand") { RelativeSource = new RelativeSource { Mode = RelativeSourceMode.FindAncestor, AncestorType = typeof(ProjectExplorerView) } });
        // A path-less Binding passes the tab item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}

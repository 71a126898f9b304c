/*
 * Builds the terminal tab in code: a header holding a button bound to NewTerminalCommand and a
 * status line, above a column of terminal cards, one for each item in Terminals.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using NorlaRix.Desktop.ViewModels.Pages;
using Projektanker.Icons.Avalonia;

using static NorlaRix.Desktop.Views.ViewParts;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

/// <summary>The Terminal tab, built in code: why no terminal can open, "Open another terminal", and the cards.</summary>
public sealed class TerminalPanelView : UserControl
{
    public TerminalPanelView()
    {
        var open = new Button
        {
            Classes = { "ghost" },
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Children = { new Icon { Value = "fa-solid fa-plus", FontSize = 11 }, Text("Terminal_New") } },
            [!Button.CommandProperty] = new Binding("NewTerminalCommand"),
        };
        var status = Bound("StatusText", "muted");
        // Centred vertically so the status line sits level with the button.
        status.VerticalAlignment = VerticalAlignment.Center;
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(14, 8), Children = { open, status } };
        DockPanel.SetDock(header, Dock.Top);
        // One column means each terminal gets its own row and the rows share the height equally,
        // so two terminals get half each, though no card goes below 240px.
        var cards = new ItemsControl
        {
            Margin = new Thickness(10, 0, 10, 10),
            ItemsPanel = new FuncTemplate<Panel?>(() => new Avalonia.Controls.Primitives.UniformGrid { Columns = 1 }),
            ItemTemplate = new FuncDataTemplate<TerminalInstanceViewModel>((_, _) => new TerminalCard { MinHeight = 240 }),
            [!ItemsControl.ItemsSourceProperty] = new Binding("Terminals"),
        };
        Content = new DockPanel { Children = { header, cards } };
    }
}

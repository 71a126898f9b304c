using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Linq;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class TerminalCard : UserControl
{
    public TerminalCard()
    {
        InitializeComponent(loadXaml: true);
        // Tunnel routing sees the press before any child control, so clicks anywhere on the card
        // arrive here.
        AddHandler(
            InputElement.PointerPressedEvent,
            OnPointerPressed,
            RoutingStrategies.Tunnel
        );
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses inside a button, including its icon, are skipped so the terminal doesn't take
        // focus.
        if (
            e.Source is Visual visual
            && visual.GetSelfAndVisualAncestors().OfType<Button>().Any()
        )
        {
            return;
        }

        Surface.FocusTerminal();
    }
}

using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using NorlaRix.Desktop.ViewModels;

namespace NorlaRix.Desktop.Views;

public partial class MainWindow : Window
{
    // Width reserved for the window-caption buttons (min/max/close).
    // macOS has no caption-button cluster: the native traffic lights chip
    // the window's top-left corner, so that's reserved instead.
    private const double WindowsCaptionWidth = 146;
    private const double MacTrafficLightWidth = 78;
    private const double PlainEdge = 14;

    private KeyBinding? _settingsShortcut;

    public MainWindow()
    {
        InitializeComponent();
        ApplyCaptionInsets();
        ApplySettingsShortcut();

        // Tunnel-phase, so a press outside the quick panel's card dismisses it
        // even when the press lands on a control (nav list, git button, list
        // item) that actually handles the click.
        AddHandler(InputElement.PointerPressedEvent, OnGlobalPressed,
            RoutingStrategies.Tunnel, true);
    }

    // Ctrl+, opens the settings on every platform except macOS.
    private void ApplySettingsShortcut()
    {
        if (OperatingSystem.IsMacOS()) return;
        _settingsShortcut = new KeyBinding { Gesture = new KeyGesture(Key.OemComma, KeyModifiers.Control) };
        KeyBindings.Add(_settingsShortcut);
        DataContextChanged += (_, _) =>
        {
            // The command follows each new MainShellViewModel; any other DataContext leaves the
            // previous command bound.
            if (DataContext is MainShellViewModel vm) _settingsShortcut.Command = vm.OpenSettingsCommand;
        };
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && DataContext is MainShellViewModel vm && vm.IsQuickPanelOpen)
        {
            // Pure UI layer, no selection to abandon: close immediately.
            vm.CloseQuick();
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Subscribed on open and removed on close, so a move, resize or focus loss closes the
        // quick panel only while the window is shown.
        Deactivated += OnWindowDeactivated;
        PositionChanged += OnWindowMoved;
        Resized += OnWindowResized;
    }

    protected override void OnClosed(EventArgs e)
    {
        Deactivated -= OnWindowDeactivated;
        PositionChanged -= OnWindowMoved;
        Resized -= OnWindowResized;
        base.OnClosed(e);
    }

    private void OnWindowDeactivated(object? sender, EventArgs e) => Dismiss();

    private void OnWindowMoved(object? sender, PixelPointEventArgs e) => Dismiss();

    private void OnWindowResized(object? sender, WindowResizedEventArgs e) => Dismiss();

    private void Dismiss()
    {
        (DataContext as MainShellViewModel)?.CloseQuick();
    }

    private void OnGlobalPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not MainShellViewModel vm || !vm.IsQuickPanelOpen) return;

        // Presses inside the nav list are left to the list itself.
        var nav = NavList;
        // GetVisualAncestors excludes the source itself, so a press landing on the nav list
        // element directly still falls through to the close below.
        if (e.Source is Visual source && nav is not null && source.GetVisualAncestors().Any(a => ReferenceEquals(a, nav)))
            return;
        // A press inside any element carrying the "quickcard" class, including the card itself,
        // keeps the panel open; every other press closes it.
        if (e.Source is Visual src && src.GetSelfAndVisualAncestors().Any(a => a is StyledElement el && el.Classes.Contains("quickcard")))
            return;

        vm.CloseQuick();
    }

    private void ApplyCaptionInsets()
    {
        // macOS reserves 78 at the left for the traffic lights; elsewhere 146 is reserved at the
        // right for the caption buttons, and the opposite side gets the plain 14.
        var reserve = OperatingSystem.IsMacOS() ? MacTrafficLightWidth : WindowsCaptionWidth;
        if (OperatingSystem.IsMacOS())
        {
            TitleBarIdentity.Margin = new Thickness(reserve, 0, 0, 0);
            TitleBarControls.Margin = new Thickness(0, 0, PlainEdge, 0);
        }
        else
        {
            TitleBarIdentity.Margin = new Thickness(PlainEdge, 0, 0, 0);
            TitleBarControls.Margin = new Thickness(0, 0, reserve, 0);
        }
    }

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // Only treat the bare title-bar surface as a drag handle — presses that
        // bubbled from a control inside it (the branch picker) keep their own
        // behavior and never hand OS-level capture to BeginMoveDrag, which
        // would swallow the dropdown's own pointer-up and appear as a stuck
        // hover highlight on the very next move.
        if (e.Source is Visual src && IsInteractive(src)) return;
        // Reached only for a left-button press on a non-interactive part of the title bar.
        BeginMoveDrag(e);
    }

    internal static bool IsInteractive(Visual source)
    {
        for (Visual? v = source; v is not null; v = v.GetVisualParent())
        {
            // Any button, combo box, text box or menu item up the chain makes the press
            // interactive, however deeply the source is nested inside it.
            if (v is Button or ComboBox or TextBox or MenuItem) return true;
            // The walk stops at the window, so nothing above it can mark a press as interactive.
            if (v is Window) break;
        }
        return false;
    }

    private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Any state other than Maximized, minimised included, toggles to Maximized.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}

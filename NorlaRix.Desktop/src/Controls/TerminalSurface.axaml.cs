/*
 * Hosts the Term control and connects it to a TerminalInstanceViewModel taken from DataContext,
 * forwarding input bytes and cell-size changes to it. Term's visibility changes are re-raised as
 * this control's own event, and if AutoFocus is set, a visible terminal gets focus.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using NorlaRix.Desktop.ViewModels.Pages;
using Avalonia.Threading;

namespace NorlaRix.Desktop.Controls;

public partial class TerminalSurface : UserControl
{
    /// <summary>Gets or sets whether the terminal requests focus when it becomes visible.</summary>
    public static readonly StyledProperty<bool> AutoFocusProperty =
        AvaloniaProperty.Register<TerminalSurface, bool>(nameof(AutoFocus));

    public TerminalSurface()
    {
        InitializeComponent();
        // Vm is read again on each event, so input is dropped while DataContext is null or of
        // another type.
        Term.Input += (_, bytes) => Vm?.Send(bytes);
        Term.SizeChangedInCells += (_, size) => Vm?.Resize(size.Item1, size.Item2);
        Term.EffectiveVisibilityChanged += (_, visible) => OnVisibilityChanged(visible);
    }

    private TerminalInstanceViewModel? Vm => DataContext as TerminalInstanceViewModel;

    public event EventHandler<bool>? EffectiveVisibilityChanged;

    /// <summary>Whether the terminal currently has keyboard focus.</summary>
    public bool IsTerminalFocused => Term.IsFocused;

    /// <summary>Gets or sets whether the terminal requests focus when it becomes visible.</summary>
    public bool AutoFocus
    {
        get => GetValue(AutoFocusProperty);
        set => SetValue(AutoFocusProperty, value);
    }

    /// <summary>Requests keyboard focus for the terminal.</summary>
    public void FocusTerminal()
    {
        if (!Term.IsEffectivelyVisible || Term.IsFocused) return;
        // Focus is deferred to a Background-priority pass, so visibility and focus are checked
        // again because either may change before it runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (Term.IsEffectivelyVisible && !Term.IsFocused)
                Term.Focus();
        }, DispatcherPriority.Background);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Reports the current visibility at load, so listeners learn the starting state without
        // waiting for a change.
        OnVisibilityChanged(Term.IsEffectivelyVisible);
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        // Listeners get false on unload even though Term raised no change.
        EffectiveVisibilityChanged?.Invoke(this, false);
        base.OnUnloaded(e);
    }

    private void OnVisibilityChanged(bool visible)
    {
        EffectiveVisibilityChanged?.Invoke(this, visible);
        if (visible && AutoFocus)
            FocusTerminal();
    }
}

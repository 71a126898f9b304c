using System;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.ViewModels.Quick;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// One entry in the navigation sidebar. Clicking it activates its target
/// page and marks it selected; <see cref="IsCollapsed"/> drives the
/// expanded / icon-only presentation.
/// </summary>
public sealed partial class SidebarItemViewModel : ObservableObject
{
    /// <summary>
    /// Supplied by the owner. Navigate only calls it, so IsActive is never set by the item itself.
    /// </summary>
    private readonly Action<SidebarItemViewModel> _activate;

    /// <summary>Localization key for this item's label.</summary>
    public string LabelKey { get; }

    /// <summary>Icon-font value rendered by <c>SelectableIconButton</c>.</summary>
    public string IconValue { get; }

    /// <summary>
    /// Resolved label for the active locale.
    /// </summary>
    public string Label => Loc.Get(LabelKey);

    [ObservableProperty]
    private bool _isActive;

    /// <summary>The view model this item displays when activated.</summary>
    public object Target { get; }

    /// <summary>The quick panel this item opens, when it has one.</summary>
    [ObservableProperty]
    private QuickPanelViewModel? _quickPanel;

    /// <summary>
    /// Setting this to false raises QuickDismissed.
    /// </summary>
    [ObservableProperty]
    private bool _isQuickOpen;

    /// <summary>Raised when the quick panel closes for ANY reason.</summary>
    public event EventHandler? QuickDismissed;

    /// <summary>
    /// Tooltip depends on this flag, so toggling collapse must also notify Tooltip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tooltip))]
    private bool _isCollapsed;

    /// <summary>
    /// Tooltip shown only while collapsed, where the glyph alone is all
    /// the screen offers. Null while expanded, so a tooltip never shadows
    /// the label it sits next to.
    /// </summary>
    public string? Tooltip => IsCollapsed ? Label : null;

    /// <summary>
    /// Re-reads <see cref="Loc"/> for this item's label. Called when
    /// the locale changes so a sidebar row, a tooltip and an open quick
    /// panel's title all read the same string.
    /// </summary>
    public void RefreshLabel()
    {
        // Label and Tooltip are computed from Loc, and nothing else announces their change after a
        // locale switch.
        OnPropertyChanged(nameof(Label));
        OnPropertyChanged(nameof(Tooltip));
        if (QuickPanel is { } panel)
        {
            // The title holds a copy of the string, so it keeps the old locale unless reassigned
            // here.
            panel.Title = Label;
        }
    }

    public SidebarItemViewModel(
        string labelKey,
        string iconValue,
        object target,
        Action<SidebarItemViewModel> activate,
        bool collapsed)
    {
        LabelKey = labelKey;
        IconValue = iconValue;
        Target = target;
        _activate = activate;
        // The backing field is set directly, so construction raises no PropertyChanged and runs no
        // change hook.
        _isCollapsed = collapsed;
    }

    /// <summary>Activates this item: navigates to its target and selects it.</summary>
    [RelayCommand]
    private void Navigate() => _activate(this);

    /// <summary>
    /// The generated setter calls this only when the value actually changes, so repeated false
    /// raises no second dismissal.
    /// </summary>
    partial void OnIsQuickOpenChanged(bool value)
    {
        // Only `false` is a dismissal.
        if (!value)
        {
            QuickDismissed?.Invoke(this, EventArgs.Empty);
        }
    }
}

/*
 * Drives the main window. It builds the four sidebar entries, follows the navigation service to
 * mark the active entry and republish CurrentPage, and turns a sidebar click into either
 * navigation or a quick card, depending on whether an open project's explorer is on screen.
 * Changes to the explorer's project, the license, the network and the language are forwarded as
 * property-change notifications; the license and network ones are posted to the UI thread first.
 * The collapse state is read from the settings store once at construction and written back on
 * every toggle.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.Services;
using NorlaRix.Desktop.ViewModels.Pages;
using NorlaRix.Desktop.ViewModels.Quick;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// What the main window binds: the sidebar (its four pages, each with a quick card), the page
/// shown, the open project, the plan badge, the collapse toggle and the online dot.
/// </summary>
public sealed partial class MainShellViewModel : ObservableObject
{
    /// <summary>
    /// The two widths SidebarWidth switches between.
    /// </summary>
    private const double ExpandedWidth = 232;
    private const double CollapsedWidth = 64;

    private readonly INavigationService _navigation;
    private readonly DashboardViewModel _dashboard;
    private readonly SettingsViewModel _settingsPage;
    private readonly HelpViewModel _help;
    private readonly LicenseViewModel _licensePage;
    private readonly IFeedbackPrompt _feedback;
    private readonly ILicenseService _license;
    private readonly INetworkAvailability _network;
    private readonly ISettingsStore _settings;

    public MainShellViewModel(
        INavigationService navigation,
        DashboardViewModel dashboard,
        ProjectsViewModel projects,
        SettingsViewModel settingsPage,
        HelpViewModel help,
        LicenseViewModel licensePage,
        ProjectExplorerViewModel explorer,
        IFeedbackPrompt feedback,
        ILicenseService license,
        INetworkAvailability network,
        ISettingsStore settings)
    {
        _navigation = navigation;
        _dashboard = dashboard;
        _settingsPage = settingsPage;
        _help = help;
        _licensePage = licensePage;
        _feedback = feedback;
        _license = license;
        _network = network;
        _settings = settings;
        Explorer = explorer;
        // This sets the backing field, not the property, so OnIsSidebarCollapsedChanged does not
        // run here. That handler would iterate NavItems, which is still null, and would save
        // settings that were just loaded. It must come before the NavItems list, because Item
        // passes IsSidebarCollapsed to each entry.
        _isSidebarCollapsed = settings.Load().IsSidebarCollapsed;

        // The license page and the settings command have no entry of their own here. After
        // GoTo(_licensePage), OnPageChanged finds no matching target and leaves no entry active.
        NavItems = new ObservableCollection<SidebarItemViewModel>
        {
            Item("Nav_Dashboard", "fa-solid fa-gauge-high", dashboard),
            Item("Nav_Projects", "fa-solid fa-folder-open", projects),
            Item("Nav_Settings", "fa-solid fa-gear", settingsPage),
            Item("Nav_Help", "fa-solid fa-book-open", help),
        };

        // Attached before the GoTo(dashboard) at the end, so any CurrentChanged raised by that
        // first navigation already updates the entries.
        _navigation.CurrentChanged += (_, _) => OnPageChanged();
        // HasProject only passes the explorer's value through, so its notification has to be
        // re-raised when the explorer's changes.
        Explorer.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ProjectExplorerViewModel.HasProject)) OnPropertyChanged(nameof(HasProject));
        };
        // Posting puts the notifications on the UI thread, whichever thread raised the event.
        _license.Changed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            OnPropertyChanged(nameof(IsPro));
            OnPropertyChanged(nameof(ShowUpgrade));
        });
        _network.AvailabilityChanged += (_, _) => Dispatcher.UIThread.Post(OnNetworkChanged);
        LocalizationManager.LanguageChanged += OnLanguageChanged;

        GoTo(dashboard);
    }

    public ObservableCollection<SidebarItemViewModel> NavItems { get; }

    /// <summary>
    /// CurrentPage has no backing field; OnPageChanged raises its change notification.
    /// </summary>
    public object? CurrentPage => _navigation.Current;

    public ProjectExplorerViewModel Explorer { get; }

    public bool HasProject => Explorer.HasProject;

    public bool IsPro => _license.IsPro;

    public bool ShowUpgrade => !IsPro;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarWidth), nameof(SidebarToggleIcon))]
    private bool _isSidebarCollapsed;

    public double SidebarWidth => IsSidebarCollapsed ? CollapsedWidth : ExpandedWidth;

    public string SidebarToggleIcon => IsSidebarCollapsed ? "fa-solid fa-angles-right" : "fa-solid fa-angles-left";

    public bool IsOnline => _network.IsAvailable;

    /// <summary>The long form, "Online — this machine has a network connection".</summary>
    public string StatusTooltip => Loc.Get(IsOnline ? "Status_Online" : "Status_Offline");

    /// <summary>The word before the dash, for the sidebar's one line.</summary>
    public string StatusText => StatusTooltip.Split(" — ")[0];

    /// <summary>True while one of the sidebar's quick cards is shown.</summary>
    public bool IsQuickPanelOpen => NavItems.Any(i => i.IsQuickOpen);

    /// <summary>Shows a page. A page with a sidebar entry marks that entry active.</summary>
    public void GoTo(object page)
    {
        // Closing first means a card left open over the project does not stay open after the page
        // changes.
        CloseQuick();
        _navigation.NavigateTo(page);
    }

    public void CloseQuick()
    {
        // This only clears the flags. The card itself is disposed and nulled in the QuickDismissed
        // handler wired in Item.
        foreach (var item in NavItems.Where(i => i.IsQuickOpen)) item.IsQuickOpen = false;
    }

    [RelayCommand]
    private void OpenSettings() => GoTo(_settingsPage);

    [RelayCommand]
    private void OpenLicense() => GoTo(_licensePage);

    [RelayCommand]
    private Task OpenFeedback()
    {
        // Opening the feedback prompt does not navigate, but it still closes any open card.
        CloseQuick();
        return _feedback.ShowAsync();
    }

    [RelayCommand]
    private void ToggleSidebar() => IsSidebarCollapsed = !IsSidebarCollapsed;

    partial void OnIsSidebarCollapsedChanged(bool value)
    {
        foreach (var item in NavItems) item.IsCollapsed = value;
        // The settings are reloaded and copied with only this flag changed, so other saved
        // settings are kept.
        _settings.Save(_settings.Load() with { IsSidebarCollapsed = value });
    }

    private SidebarItemViewModel Item(string labelKey, string icon, object page)
    {
        // Activate is handed to each entry as its click callback. The entry starts in the current
        // collapsed state.
        var item = new SidebarItemViewModel(labelKey, icon, page, Activate, IsSidebarCollapsed);
        // The closure captures this entry. Its card is disposed if it is disposable, then cleared,
        // and IsQuickPanelOpen is re-raised.
        item.QuickDismissed += (_, _) =>
        {
            if (item.QuickPanel is IDisposable disposable) disposable.Dispose();
            item.QuickPanel = null;
            OnPropertyChanged(nameof(IsQuickPanelOpen));
        };
        return item;
    }

    /// <summary>
    /// A sidebar entry navigates, except while a project is on screen: then it opens the page's
    /// quick card over the project (a second click closes it), and the card's "Open in main
    /// window" navigates.
    /// </summary>
    private void Activate(SidebarItemViewModel item)
    {
        // A card is only used when a project is open and the explorer itself is the current page.
        // With a project open but Settings shown, a click simply navigates.
        if (!(HasProject && ReferenceEquals(CurrentPage, Explorer)))
        {
            GoTo(item.Target);
            return;
        }

        // wasOpen is read before CloseQuick resets it. A second click on an open entry therefore
        // only closes its card. A click on another entry closes the first card and opens this one.
        var wasOpen = item.IsQuickOpen;
        CloseQuick();
        if (wasOpen) return;
        item.QuickPanel = Quick(item);
        item.IsQuickOpen = true;
        OnPropertyChanged(nameof(IsQuickPanelOpen));
    }

    private QuickPanelViewModel Quick(SidebarItemViewModel item)
    {
        // close only clears this entry's flag. promote navigates, and GoTo also closes the card.
        Action close = () => item.IsQuickOpen = false;
        Action promote = () => GoTo(item.Target);
        // The card type is chosen by the target's runtime type. The Projects entry falls to the
        // default arm, and its card is built on the dashboard view model.
        return item.Target switch
        {
            DashboardViewModel page => new QuickDashboardViewModel(page, item.Label, close, promote),
            SettingsViewModel page => new QuickSettingsViewModel(page, item.Label, close, promote),
            HelpViewModel page => new QuickLegendViewModel(page, KindsOnScreen(), item.Label, close, promote),
            _ => new QuickProjectsViewModel(_dashboard, item.Label, close, promote),
        };
    }

    /// <summary>The node kinds of the diagram the open project shows; none without one.</summary>
    private IReadOnlyCollection<string> KindsOnScreen() =>
        Explorer.SelectedTab.Content is RelationshipsTabViewModel { Graph: { } graph }
            ? graph.Nodes.Select(NorlaRix.Core.Relationships.NodeStyleCatalog.StyleKind).ToHashSet()
            : Array.Empty<string>();

    private void OnPageChanged()
    {
        // Reference equality means only the entry whose target is the very page shown becomes
        // active.
        foreach (var item in NavItems) item.IsActive = ReferenceEquals(item.Target, CurrentPage);
        OnPropertyChanged(nameof(CurrentPage));
    }

    private void OnNetworkChanged()
    {
        // Network changes affect all three of these properties, and the two status texts are
        // derived from IsOnline.
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(StatusTooltip));
        OnPropertyChanged(nameof(StatusText));
    }

    private void OnLanguageChanged()
    {
        foreach (var item in NavItems) item.RefreshLabel();
        // The status texts are localized, so a language change re-raises them through the same
        // path as a network change.
        OnNetworkChanged();
    }
}

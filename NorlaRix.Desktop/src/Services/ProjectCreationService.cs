using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Licensing;
using NorlaRix.Core.Models;
using NorlaRix.Core.Projects;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.ViewModels.Pages;
using NorlaRix.Desktop.Views.Dialogs;
using Avalonia.Controls;

namespace NorlaRix.Desktop.Services;

/// <summary>Gathers a new project through the editor dialog, checked against
/// <see cref="IProjectAccess"/>, and points at Upgrade when there is no room left.</summary>
public sealed class ProjectCreationService : IProjectCreationService
{
    private readonly Func<ProjectEditorViewModel> _editorFactory;
    private readonly IProjectManager _projects;
    private readonly IFeatureGate _gate;
    private readonly IConfirmationService _dialogs;
    private readonly IProjectAccess _access;
    private readonly INavigationService _navigation;
    private readonly LicenseViewModel _licensePage;
    private readonly ISettingsStore _settings;
    private readonly IUpgradePrompt _upgrade;

    public Window? Owner { get; set; }

    public ProjectCreationService(
        Func<ProjectEditorViewModel> editorFactory,
        IProjectManager projects,
        IFeatureGate gate,
        IConfirmationService dialogs,
        IProjectAccess access,
        INavigationService navigation,
        LicenseViewModel licensePage,
        ISettingsStore settings,
        IUpgradePrompt upgrade)
    {
        _editorFactory = editorFactory;
        _projects = projects;
        _gate = gate;
        _dialogs = dialogs;
        _access = access;
        _navigation = navigation;
        _licensePage = licensePage;
        _settings = settings;
        _upgrade = upgrade;
    }

    public async Task<Project?> CreateAsync()
    {
        if (Owner is null)
        {
            return null;
        }

        // Checked here, before the editor opens, so nobody fills it in for a project there is no room for.
        if (!_access.CanAddProject().IsAllowed)
        {
            await ShowLimitReachedAsync();
            return null;
        }

        var vm = _editorFactory();
        var draft = await new ProjectEditorDialog { DataContext = vm }.ShowDialog<ProjectDraft?>(Owner);
        if (draft is null)
        {
            return null;
        }

        try
        {
            // The gate was checked above; the manager can still refuse when it writes.
            var created = _projects.Add(draft.Path, draft.Name, draft.Language, draft.Framework, draft.PinnedBranch);
            // Reached only after a successful add, so a refused add is never counted towards the
            // offer.
            await OfferMultiProjectIfEarnedAsync();
            return created;
        }
        catch (ProjectLimitReachedException)
        {
            await ShowLimitReachedAsync();
            return null;
        }
    }

    /// <summary>Records the add and offers Pro once <see cref="MultiProjectOffer"/> says it has been earned.</summary>
    private async Task OfferMultiProjectIfEarnedAsync()
    {
        try
        {
            var today = DateTimeOffset.UtcNow;
            // The add is recorded every time, and saved on both paths below, whether or not the
            // offer is made.
            var settings = MultiProjectOffer.Record(_settings.Load(), today);

            // Pro users never qualify, since the flag passed is whether the gate is not Pro.
            if (!MultiProjectOffer.ShouldOffer(settings, !_gate.IsPro, today))
            {
                _settings.Save(settings);
                return;
            }

            // Remembered before asking, so a person who says no is not asked again.
            _settings.Save(MultiProjectOffer.MarkOffered(settings, today));
            await _upgrade.OfferAsync(
                Loc.Get("MultiProject_Title"),
                Loc.Get("MultiProject_Message"),
                Loc.Get("MultiProject_Confirm"));
        }
        catch
        {
            // An offer that cannot be shown must never block the project that was just added.
        }
    }

    /// <summary>Free plan project cap reached: explain it, and offer Upgrade as the way past it.</summary>
    public async Task ShowLimitReachedAsync()
    {
        var upgrade = await _dialogs.ConfirmAsync(
            Loc.Get("Limit_Title"),
            Loc.Format("Limit_Message", _gate.MaxProjects ?? 1),
            Loc.Get("Limit_Upgrade"),
            icon: "fa-solid fa-gem",
            cancelText: Loc.Get("Limit_NotNow"));

        if (upgrade)
        {
            // Declining leaves the user where they were; only the upgrade answer navigates.
            _navigation.NavigateTo(_licensePage);
        }
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Relationships.Roles;
using NorlaRix.Core.Semantic;
using NorlaRix.Core.Stacks;
using NorlaRix.Desktop.Services;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>One line of "how the roles were determined": a role, how sure its evidence is, and that share.</summary>
public sealed record RoleEvidenceRow(string Label, string Level, int Percent);

/// <summary>
/// The Overview tab: the project's counts, languages and git history, how its roles were
/// determined, and the AI actions that name it and group its features.
/// </summary>
public sealed partial class OverviewTabViewModel(IWorkspaceService workspace, IProjectManager projects, ISemanticPrompt semantic, ISemanticStore store)
    : ExplorerTabViewModel(workspace)
{
    private StackReport _stack = StackReport.Empty;
    private RoleMap? _roles;

    [ObservableProperty]
    private ProjectOverviewViewModel? _overview;

    [ObservableProperty]
    private IReadOnlyList<RoleEvidenceRow> _roleEvidence = [];

    /// <summary>What the last AI action said when it did not produce an answer.</summary>
    [ObservableProperty]
    private string _semanticStatus = string.Empty;

    public bool CanAskAgent => semantic.IsAvailable;

    private string Root => Workspace.CurrentRepositoryPath ?? string.Empty;

    /// <summary>Loads the overview afresh.</summary>
    public void Reload()
    {
        Reset();
        _ = EnsureLoadedAsync();
    }

    protected override async Task LoadAsync()
    {
        var root = Root;
        var (overview, stack, roles) = await Task.Run(() => (Workspace.GetProjectOverview(), Workspace.GetStack(), Workspace.GetRoles()));
        _stack = stack;
        _roles = roles;
        var project = projects.Projects.FirstOrDefault(p => string.Equals(p.Path, root, StringComparison.Ordinal));
        Overview = new ProjectOverviewViewModel(overview, project?.Name ?? Path.GetFileName(root), root,
            project?.Language ?? string.Empty, project?.Framework ?? string.Empty, Workspace.CurrentSourcePath ?? root,
            stack.Cms, stack, store.Load(root).App?.Name);
        RoleEvidence = roles.Provenance()
            .Select(p => new RoleEvidenceRow(RoleCatalog.Label(p.Role), p.CertainPercent >= 67 ? "high" : p.CertainPercent >= 34 ? "medium" : "low", p.CertainPercent))
            .ToList();
        OnPropertyChanged(nameof(CanAskAgent));
    }

    protected override void Clear()
    {
        Overview = null;
        RoleEvidence = [];
        SemanticStatus = string.Empty;
    }

    /// <summary>Asks the local agent to name the application (behind the Pro-or-demo gate and a confirmation).</summary>
    [RelayCommand]
    private async Task IdentifyAsync()
    {
        var outcome = await semantic.IdentifyAsync(Root, _stack, _roles);
        SemanticStatus = outcome is { Changed: false, Failure: not Semantic.SemanticFailure.None } ? outcome.Failure.ToString() : string.Empty;
        if (outcome is { Changed: true }) Reload();
    }

    /// <summary>Asks the local agent to group the application's nouns into features.</summary>
    [RelayCommand]
    private async Task GroupFeaturesAsync()
    {
        var outcome = await semantic.GroupFeaturesAsync(Root, _stack, _roles);
        SemanticStatus = outcome is { Changed: false, Failure: not Semantic.SemanticFailure.None } ? outcome.Failure.ToString() : string.Empty;
        if (outcome is { Changed: true }) Workspace.InvalidateFeatures();
    }
}

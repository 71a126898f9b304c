using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Projects;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.Services;

/// <summary>
/// Decides whether semantic identification may run for the focused project.
/// </summary>
public sealed class SemanticScopeGate
{
    private readonly IWorkspaceService _workspace;
    private readonly IFeatureGate _gate;
    private readonly IProjectManager _projects;
    private readonly IUpgradePrompt _upgrade;

    public SemanticScopeGate(
        IWorkspaceService workspace,
        IFeatureGate gate,
        IProjectManager projects,
        IUpgradePrompt upgrade)
    {
        // All four dependencies are required; a null one fails at construction rather than on
        // first use.
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        _upgrade = upgrade ?? throw new ArgumentNullException(nameof(upgrade));

        // Relay, so a card scoped against the demo project re-evaluates the moment Pro lands.
        _gate.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;

    /// <summary>True when the viewer has Pro or the focused project is the demo project.</summary>
    public bool CanCompute => _gate.IsPro || CurrentProjectIsDemo;

    /// <summary>Offers the unlock that lifts the restriction. Returns whether the viewer asked to upgrade.</summary>
    public Task<bool> OfferAsync()
        => _upgrade.OfferAsync(Loc.Get("Semantic_Pro_Title"), Loc.Get("Semantic_Pro_Message"));

    private bool CurrentProjectIsDemo
    {
        get
        {
            var path = _workspace.CurrentRepositoryPath;
            // With no focused repository only Pro can allow computing.
            if (string.IsNullOrEmpty(path)) { return false; }

            // The owning project is looked up from the path; a path outside every project counts
            // as not demo.
            var project = ProjectScope.Owning(_projects.Projects, path);
            return project is not null && project.IsDemo;
        }
    }
}

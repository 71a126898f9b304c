using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Projects;
using NorlaRix.Desktop.Localization;
using System;
using System.Threading.Tasks;

namespace NorlaRix.Desktop.Services;

/// <summary>
/// The Pro boundary for the Relationships view: it takes the apps count the view already
/// computes and decides whether the full apps list may be shown, given the entitled cap.
/// A demo project is never gated.
/// </summary>
public sealed class AppScopeGate
{
    private readonly IWorkspaceService _workspace;
    private readonly IFeatureGate _gate;
    private readonly IProjectManager _projects;
    private readonly IUpgradePrompt _upgrade;

    public AppScopeGate(
        IWorkspaceService workspace, IFeatureGate gate, IProjectManager projects, IUpgradePrompt upgrade)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        _upgrade = upgrade ?? throw new ArgumentNullException(nameof(upgrade));
        // Re-raised with this gate as sender, so listeners only need this object; the subscription
        // lasts as long as the feature gate.
        _gate.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Fires when entitlements change mid-session (a license arriving), so the view can reflow.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// True when the apps list may be shown in full: no cap, within the entitled cap, or a demo
    /// project is open.
    /// </summary>
    public bool IsUnlocked(int appsDetected) =>
        _gate.MaxApps is not { } cap || appsDetected <= cap || CurrentProjectIsDemo;

    /// <summary>Asks for Pro. True only if the user came away able to use it.</summary>
    public Task<bool> OfferAsync(int appsDetected) => _upgrade.OfferAsync(
        Loc.Get("Relationships_AppsPro_Title"),
        Loc.Format("Relationships_AppsPro_Message", appsDetected),
        null);

    /// <summary>
    /// Whether the project owning the current repository path is a demo.
    /// </summary>
    private bool CurrentProjectIsDemo
    {
        get
        {
            string? currentPath = _workspace.CurrentRepositoryPath;
            // With no repository open, no project can own it, so the demo exemption does not
            // apply.
            if (currentPath is null or { Length: 0 })
            {
                return false;
            }
            // The owning project is found from the repository path; a path inside no known project
            // counts as not a demo.
            Core.Models.Project? current = ProjectScope.Owning(_projects.Projects, currentPath);
            return current is not null && current.IsDemo;
        }
    }
}

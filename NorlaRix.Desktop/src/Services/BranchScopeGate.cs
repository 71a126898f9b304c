using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Projects;
using NorlaRix.Desktop.Localization;
using System;
using System.Threading.Tasks;

namespace NorlaRix.Desktop.Services;

/// <summary>
/// The Pro boundary for comparing and switching branches. A demo project is never gated,
/// same as AppScopeGate.
/// </summary>
public sealed class BranchScopeGate
{
    private readonly IWorkspaceService _workspace;
    private readonly IFeatureGate _gate;
    private readonly IProjectManager _projects;
    private readonly IUpgradePrompt _upgrade;

    public BranchScopeGate(
        IWorkspaceService workspace, IFeatureGate gate, IProjectManager projects, IUpgradePrompt upgrade)
    {
        _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _projects = projects ?? throw new ArgumentNullException(nameof(projects));
        _upgrade = upgrade ?? throw new ArgumentNullException(nameof(upgrade));
        // Re-raised with this gate as sender, so views only subscribe here; the handler lives as
        // long as the feature gate.
        _gate.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Fires when entitlements change mid-session (a license arriving), so the view can reflow.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// True when comparing and switching branches is allowed: entitled, or the open project
    /// is a demo.
    /// </summary>
    public bool IsUnlocked => _gate.IsPro || CurrentProjectIsDemo;

    /// <summary>Asks for Pro; completes after the dialog closes, with whether the user came away able to use it.</summary>
    public Task<bool> OfferAsync(string branch) => _upgrade.OfferAsync(
        Loc.Get("Branch_Pro_Title"),
        Loc.Format("Branch_Pro_Message", branch),
        null);

    /// <summary>
    /// Whether the project owning the current repository path is a demo.
    /// </summary>
    private bool CurrentProjectIsDemo
    {
        get
        {
            string? currentPath = _workspace.CurrentRepositoryPath;
            // No repository open means no demo exemption, so only the entitlement decides.
            if (currentPath is null or { Length: 0 })
            {
                return false;
            }
            // The demo check follows the project that owns the path, not the path itself.
            Core.Models.Project? current = ProjectScope.Owning(_projects.Projects, currentPath);
            return current is not null && current.IsDemo;
        }
    }
}

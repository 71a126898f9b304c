/*
 * Builds the Surfaces sub-tab: each surface descriptor in the catalog turns the stack report into
 * rows, and the rows are wrapped in a section narrowed to the current app scope. Sections left
 * with no rows are dropped. The header counts and notes read Sections and LastScope, which the
 * base class fills after this build before raising a change for every property.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>The Surfaces sub-tab: one section per surface of the stack report (endpoints, routes, entities…).</summary>
public sealed class SurfacesViewModel(IWorkspaceService workspace) : SectionedTabViewModel(workspace)
{
    /// <summary>
    /// The empty message differs when the view is scoped to one app.
    /// </summary>
    public string SurfacesEmptyText => Loc.Get(LastScope.IsScoped ? "Files_Surf_Empty_App" : "Files_Surf_Empty");

    /// <summary>
    /// Sums each section's TotalCount.
    /// </summary>
    public int SurfaceFactCount => Sections.Sum(s => s.TotalCount);

    public int SurfaceSectionCount => Sections.Count;

    /// <summary>Facts that name no file can't be placed in one app, so they are left out of an app's view.</summary>
    public bool HasSurfaceNote => LastScope.DroppedUnattributed > 0;

    public string SurfaceNote => Loc.Format("Files_App_Excluded", LastScope.DroppedUnattributed);

    public bool HasSurfaceShareNote => LastScope.SharedKept > 0;

    public string SurfaceShareNote => Loc.Format("Files_App_SharedNote", LastScope.SharedKept);

    protected override IReadOnlyList<PagedSectionViewModel> BuildSections(AppScopeFilter scope)
    {
        var stack = Workspace.GetStack();
        // Paths are made relative to the source path, falling back to the repository path and then
        // to an empty root.
        var root = Workspace.CurrentSourcePath ?? Workspace.CurrentRepositoryPath ?? string.Empty;
        // This runs inside Task.Run from the base LoadAsync, so it reads the workspace off the UI
        // thread.
        return FilesSectionCatalog.Surfaces
            .Select(d => new SurfaceSectionViewModel(d, d.Rows(stack, root).ToList(), scope))
            .Where(s => s.HasRows)
            .ToList<PagedSectionViewModel>();
    }

    /// <summary>One Surfaces card: a descriptor's rows.</summary>
    private sealed class SurfaceSectionViewModel : PagedSectionViewModel
    {
        public SurfaceSectionViewModel(FilesSectionDescriptor descriptor, IReadOnlyList<SurfaceRowViewModel> rows, AppScopeFilter scope)
        {
            Key = descriptor.Key;
            Title = descriptor.Title;
            ShortTitle = descriptor.ShortTitle;
            Subtitle = descriptor.Subtitle;
            Icon = descriptor.Icon;
            var style = Controls.NodePalette.Style(descriptor.PaletteKind);
            Fill = style.Fill;
            Accent = style.Border;
            // For descriptors that count toward attribution, fileless rows are dropped and
            // counted. Otherwise they stay as belonging to the whole repository.
            SetRows(rows, r => r.SearchText, scope,
                descriptor.CountsTowardAttribution ? NoFilePolicy.DropAndCount : NoFilePolicy.KeepAsWholeRepo);
        }

        /// <summary>
        /// The base class matches this key against SelectedSectionKey to keep the same card
        /// selected across reloads.
        /// </summary>
        public override string Key { get; }
    }
}

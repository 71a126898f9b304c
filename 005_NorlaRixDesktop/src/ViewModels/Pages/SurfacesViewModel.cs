using NorlaRix.Core.Abstractions;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>The Surfaces sub-tab: one section per surface of the stack report (endpoints, routes, entities…).</summary>
public sealed class SurfacesViewModel(IWorkspaceService workspace) : SectionedTabViewModel(workspace)
{
    protected override IReadOnlyList<PagedSectionViewModel> BuildSections(AppScopeFilter scope)
    {
        var stack = Workspace.GetStack();
        var root = Workspace.CurrentSourcePath ?? Workspace.CurrentRepositoryPath ?? string.Empty;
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
            SetRows(rows, r => r.SearchText, scope,
                descriptor.CountsTowardAttribution ? NoFilePolicy.DropAndCount : NoFilePolicy.KeepAsWholeRepo);
        }

        public override string Key { get; }
    }
}

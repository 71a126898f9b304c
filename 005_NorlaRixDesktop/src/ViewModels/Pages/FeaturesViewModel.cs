using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Semantic;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Features sub-tab: one section per feature of the project's feature map, then the files
/// shared by most features and the files no feature reaches.
/// </summary>
public sealed class FeaturesViewModel(IWorkspaceService workspace) : SectionedTabViewModel(workspace)
{
    protected override IReadOnlyList<PagedSectionViewModel> BuildSections(AppScopeFilter scope)
    {
        var root = Workspace.CurrentSourcePath ?? Workspace.CurrentRepositoryPath ?? string.Empty;
        var roles = Workspace.GetRoles();
        var map = Workspace.GetFeatures();
        List<ArchFileRowViewModel> Rows(IEnumerable<string> files) =>
            files.Select(f => new ArchFileRowViewModel(f, root, roles.ForFile(f))).ToList();

        var sections = new List<PagedSectionViewModel>();
        var ordinal = 0;
        foreach (var feature in map.Features.Where(f => f != FeatureMap.SharedName))
            sections.Add(new FeatureGroupViewModel(feature, ordinal++, Rows(map.FilesOf(feature).Select(kv => kv.Key)), scope));
        sections.Add(FeatureGroupViewModel.Shared(Rows(map.FilesOf(FeatureMap.SharedName).Select(kv => kv.Key)), scope));
        sections.Add(FeatureGroupViewModel.Unassigned(Rows(AllFiles().Where(f => map.FeaturesForFile(f).Count == 0)), scope));
        return sections.Where(s => s.HasRows).ToList();
    }
}

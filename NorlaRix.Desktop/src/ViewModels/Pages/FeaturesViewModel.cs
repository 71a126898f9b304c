/*
 * Builds the Features sub-tab's sections from the workspace's feature map: one per named feature
 * in map order, then the shared group, then the indexed files that no feature lists. BuildSections
 * also records the feature count and how many indexed files are grouped. The coverage text and the
 * empty-state flags read those fields, so they reflect the last build only.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Semantic;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Features sub-tab: one section per feature of the project's feature map, then the files
/// shared by most features and the files no feature reaches.
/// </summary>
public sealed class FeaturesViewModel(IWorkspaceService workspace) : SectionedTabViewModel(workspace)
{
    private int _indexedFiles;
    private int _groupedFiles;

    public string FeaturesEmptyText => Loc.Get(LastScope.IsScoped ? "Files_Feature_Empty_App" : "Files_Feature_Empty");

    public int FeatureFileCount => _groupedFiles;

    public int FeatureCount { get; private set; }

    /// <summary>No feature map has been made for the project yet.</summary>
    public bool HasUngroupedFiles => HasSections && FeatureCount == 0;

    public bool HasFeatureInfo => FeatureCount > 0;

    public string FeatureInfoText => Loc.Format("Files_Feature_Coverage", _groupedFiles, _indexedFiles, _indexedFiles - _groupedFiles);

    public bool HasSharedFiles => LastScope.SharedKept > 0;

    public string SharedFilesText => Loc.Format("Files_App_SharedNote", LastScope.SharedKept);

    protected override IReadOnlyList<PagedSectionViewModel> BuildSections(AppScopeFilter scope)
    {
        // The root falls back from the source path to the repository path, then to an empty
        // string.
        var root = Workspace.CurrentSourcePath ?? Workspace.CurrentRepositoryPath ?? string.Empty;
        var roles = Workspace.GetRoles();
        var map = Workspace.GetFeatures();
        List<ArchFileRowViewModel> Rows(IEnumerable<string> files) =>
            files.Select(f => new ArchFileRowViewModel(f, root, roles.ForFile(f))).ToList();

        var sections = new List<PagedSectionViewModel>();
        var ordinal = 0;
        // The shared group is skipped here so it gets its own section after the features, and
        // ordinal counts real features only, which is why FeatureCount leaves it out.
        foreach (var feature in map.Features.Where(f => f != FeatureMap.SharedName))
            sections.Add(new FeatureGroupViewModel(feature, ordinal++, Rows(map.FilesOf(feature).Select(kv => kv.Key)), scope));
        sections.Add(FeatureGroupViewModel.Shared(Rows(map.FilesOf(FeatureMap.SharedName).Select(kv => kv.Key)), scope));
        var files = AllFiles();
        // A file counts as unassigned when the map returns no feature for it.
        var unassigned = files.Where(f => map.FeaturesForFile(f).Count == 0).ToList();
        sections.Add(FeatureGroupViewModel.Unassigned(Rows(unassigned), scope));
        FeatureCount = ordinal;
        _indexedFiles = files.Count;
        // For example, 120 indexed files with 15 unassigned give 105 grouped, and the coverage
        // text reads 105, 120 and 15.
        _groupedFiles = files.Count - unassigned.Count;
        // Sections with no rows are dropped only after the counts are taken, so an empty shared or
        // unassigned group never shows but the totals still count every file.
        return sections.Where(s => s.HasRows).ToList();
    }
}

/*
 * Builds the Architecture tab's sections by tagging each file with a role taken from the
 * workspace, grouping the files by role and wrapping each group as a paged section under the
 * current app scope. The empty-state and shared-code texts depend on the last scope applied. The
 * file total is summed from the sections built.
 */
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>The Architecture sub-tab: one section per role, holding every file whose symbols carry it.</summary>
public sealed class ArchitectureViewModel(IWorkspaceService workspace) : SectionedTabViewModel(workspace)
{
    public string EmptyState => Loc.Get(LastScope.IsScoped ? "Files_Arch_Empty_App" : "Files_Arch_Empty");

    /// <summary>
    /// Trimming a trailing separator first keeps GetFileName from returning empty: "/src/app/"
    /// gives "app". A null path gives an empty name.
    /// </summary>
    public string ProjectName => Path.GetFileName(Workspace.CurrentRepositoryPath?.TrimEnd('/', '\\')) ?? string.Empty;

    public int TotalFiles => Sections.Sum(s => s.TotalCount);

    public bool HasSharedCode => LastScope.SharedKept > 0;

    public string SharedCodeSummary => Loc.Format("Files_App_SharedNote", LastScope.SharedKept);

    protected override IReadOnlyList<PagedSectionViewModel> BuildSections(AppScopeFilter scope)
    {
        // Row paths are shown relative to the source path when there is one, otherwise the
        // repository path.
        var root = Workspace.CurrentSourcePath ?? Workspace.CurrentRepositoryPath ?? string.Empty;
        var roles = Workspace.GetRoles();
        // Plain comes last, and the other roles are ordered by file count, largest first. Groups
        // that are left with no rows under the scope are dropped.
        return AllFiles()
            .Select(f => new ArchFileRowViewModel(f, root, roles.ForFile(f)))
            .GroupBy(r => r.Role)
            .OrderBy(g => g.Key == SymbolRole.Plain ? 1 : 0).ThenByDescending(g => g.Count())
            .Select(g => new RoleGroupViewModel(g.Key, g.ToList(), scope))
            .Where(g => g.HasRows)
            .ToList<PagedSectionViewModel>();
    }
}

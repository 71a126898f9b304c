/*
 * Drives the Git tab from three services: IGitService lists branches, pages commits, finds a
 * commit's parent and test-merges branches, and IGitDiffService turns a commit range into a
 * GraphDiff. LoadAsync checks that Git is usable, fills the branches, picks the current one and
 * loads the first page of commits. ToggleCommit runs DiffAsync on the picked commits, and ShowDiff
 * stores the result in _diff, which most overview, chip, count and diagram properties read on
 * demand. For that reason ShowDiff, SetStatusFilter and SelectChange raise a change for every
 * property at once. The changes list is a filtered copy of _diff's changes, and SelectChange feeds
 * the code tabs, the line diff and the diagram from one row.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Git;
using NorlaRix.Core.GitDiff;
using NorlaRix.Core.Relationships;
using NorlaRix.Desktop.Controls;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.ViewModels.Dialogs;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Git tab: a branch's commits, one or two of them picked; what changed between them as an
/// overview, a diagram and code (before, after, diff), stepped through change by change and
/// filtered; a merge checked against another branch, and every branch pair scanned for conflicts.
/// </summary>
public sealed partial class GitTabViewModel(IWorkspaceService workspace, IGitService git, IGitDiffService diffs)
    : ExplorerTabViewModel(workspace)
{
    /// <summary>
    /// Commits are fetched in pages of this size, and the next page skips as many as are already
    /// listed.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// Width bounds, in the view's units, that ResizeChangesPanel clamps the changes panel to.
    /// </summary>
    private const double MinChangesPanel = 260, MaxChangesPanel = 640;
    /// <summary>
    /// Null until a range has been diffed; the derived properties read null as nothing to show.
    /// </summary>
    private GraphDiff? _diff;
    /// <summary>
    /// A ChangeStatus name, or null for no filter; FillChanges compares it with each change's
    /// status as a string.
    /// </summary>
    private string? _statusFilter;

    /// <summary>
    /// An empty path when no repository is open.
    /// </summary>
    private string Repo => Workspace.CurrentRepositoryPath ?? string.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowGitBody))] private bool _isUnavailable;
    [ObservableProperty] private string _unavailableText = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasLoadError), nameof(ShowGitBody))] private string _loadError = string.Empty;
    public bool HasLoadError => LoadError.Length > 0;
    /// <summary>
    /// The body shows only when Git is usable and neither the load nor the last diff left an error.
    /// </summary>
    public bool ShowGitBody => !IsUnavailable && !HasLoadError;

    // ---- the commits panel ----
    [ObservableProperty] private bool _isCommitPanelOpen = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsCommitsSubTab), nameof(IsConflictsSubTab))] private string _commitPanelTab = "Commits";
    public bool IsCommitsSubTab => CommitPanelTab == "Commits";
    public bool IsConflictsSubTab => CommitPanelTab == "Conflicts";
    [ObservableProperty] private IReadOnlyList<GitBranchRow> _branches = [];
    [ObservableProperty] private GitBranchRow? _selectedBranch;
    public ObservableCollection<GitCommitRow> Commits { get; } = new();
    [ObservableProperty] private bool _isLoadingCommits;

    // ---- the merge check ----
    [ObservableProperty] private GitBranchRow? _mergeIncomingBranch;
    [ObservableProperty] private bool _isCheckingMerge;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMergeInfo))] private string _mergeInfoText = string.Empty;
    public bool HasMergeInfo => MergeInfoText.Length > 0;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasConflictWarning))] private string _conflictBannerText = string.Empty;
    public bool HasConflictWarning => ConflictBannerText.Length > 0;
    [ObservableProperty] private IReadOnlyList<GitConflictRow> _conflicts = [];
    [ObservableProperty] private bool _isConflictExpanded;

    // ---- the conflict scan ----
    [ObservableProperty] private bool _isScanningConflicts;
    [ObservableProperty] private string _conflictScanProgress = string.Empty;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasScannedConflicts))] private IReadOnlyList<BranchConflictRow> _branchConflicts = [];
    public bool HasScannedConflicts => BranchConflicts.Count > 0;
    /// <summary>
    /// Pairs with an Unknown status count in neither total; e.g. one conflict, one clean and one
    /// unknown pair give 1 and 1.
    /// </summary>
    public string ConflictScanSummary => Loc.Format("Git_ConflictScanSummary", BranchConflicts.Count(c => c.HasConflict), BranchConflicts.Count(c => c.Status == ConflictScanStatus.Clean));
    /// <summary>
    /// Only local branches count, since the scan pairs local branches and needs at least one pair.
    /// </summary>
    public bool TooFewBranches => Branches.Count(b => !b.Branch.IsRemote) < 2;

    // ---- the diff ----
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsOverviewTab), nameof(IsNodesTab), nameof(IsCodeTab))] private int _centreTab;
    public bool IsOverviewTab => CentreTab == 0;
    public bool IsNodesTab => CentreTab == 1;
    public bool IsCodeTab => CentreTab == 2;
    [ObservableProperty] private bool _isDiffing;
    [ObservableProperty] private string _diffProgress = string.Empty;
    public bool HasDiff => _diff is not null;
    public bool HasOverview => HasDiff;
    public IReadOnlyList<GitSummaryChipRow> SummaryChips => _diff?.Summary is not { } s ? [] :
    [
        GitSummaryChipRow.Create(FileChanges, "fa-solid fa-file-code", Loc.Get("Git_Chip_Files"), "file"),
        GitSummaryChipRow.Create(s.FunctionsAdded + s.FunctionsDeleted + s.FunctionsModified, "fa-solid fa-code", Loc.Get("Git_Chip_Functions"), "method"),
        GitSummaryChipRow.Create(s.ConnectionsAdded + s.ConnectionsRemoved, "fa-solid fa-link", Loc.Get("Git_Chip_Connections"), "infra:api"),
    ];
    public string OverviewTitle => _diff is null ? Loc.Get("Git_Ov_NoSelection") : Loc.Format("Git_Ov_RangeTitle", Short(_diff.FromHash), Short(_diff.ToHash));
    public string OverviewSubtitle => _diff is null ? Loc.Get("Git_Ov_SelectHint") : Loc.Format("Git_Ov_Files", FileChanges);
    public IReadOnlyList<GitStatPiece> StructureFiles => Pieces(_diff?.Summary.FilesAdded, _diff?.Summary.FilesDeleted, _diff?.Summary.FilesModified);
    public IReadOnlyList<GitStatPiece> StructureFunctions => Pieces(_diff?.Summary.FunctionsAdded, _diff?.Summary.FunctionsDeleted, _diff?.Summary.FunctionsModified);
    public IReadOnlyList<GitStatPiece> StructureConnections => Pieces(_diff?.Summary.ConnectionsAdded, _diff?.Summary.ConnectionsRemoved, 0);
    /// <summary>The distinct files among the range's changes (a file whose functions changed counts too).</summary>
    private int FileChanges => _diff?.Changes.Select(c => c.RelativePath).OfType<string>().Distinct().Count() ?? 0;
    public string ScaleFiles => Loc.Format("Git_Ov_Files", FileChanges);
    private CommitInsight Insight => _diff?.Insight ?? CommitInsight.Empty;
    /// <summary>
    /// One row per role, its count formatted with group separators and its colour taken from the
    /// role's node kind.
    /// </summary>
    public IReadOnlyList<GitTouchRow> Layers => Insight.Roles.Select(r => GitTouchRow.Of(r.Role.ToString(), r.Count.ToString("N0"), NodeStyleCatalog.KindOf(r.Role))).ToList();
    public bool HasLayers => Insight.Roles.Count > 0;
    public string UncategorisedNote => Insight.UncategorisedFiles > 0 ? Loc.Format("Git_Ov_Uncategorised", Insight.UncategorisedFiles) : string.Empty;
    public IReadOnlyList<GitTouchRow> Boundaries => Insight.Boundaries.Select(b => GitTouchRow.Of(b.Name, $"+{b.ConnectionsAdded} −{b.ConnectionsRemoved}", b.Kind)).ToList();
    public bool HasBoundaries => Insight.Boundaries.Count > 0;
    public IReadOnlyList<GitHubRow> Hubs => Insight.Hubs.Select(h => new GitHubRow(h.Name, h.RelativePath, Loc.Format("Git_Ov_Dependents", h.Dependents))).ToList();
    public bool HasHubs => Insight.Hubs.Count > 0;
    /// <summary>
    /// Warns only when production files changed and no test file did.
    /// </summary>
    public bool HasNoTests => Insight.TestFilesChanged == 0 && Insight.ProductionFilesChanged > 0;
    public string TestNote => HasNoTests ? Loc.Format("Git_Ov_NoTests", Insight.ProductionFilesChanged)
        : Loc.Format("Git_Ov_Tests", Insight.TestFilesChanged, Insight.ProductionFilesChanged);

    /// <summary>
    /// The arguments are nullable because callers pass values read through _diff?; a null or zero
    /// count adds no piece, and all three empty give a single gray "0".
    /// </summary>
    private static IReadOnlyList<GitStatPiece> Pieces(int? added, int? removed, int? modified)
    {
        var pieces = new List<GitStatPiece>();
        if (added > 0) pieces.Add(new GitStatPiece("+" + added, GitChangeColors.Brush(ChangeStatus.Added), "fa-solid fa-plus"));
        if (removed > 0) pieces.Add(new GitStatPiece("−" + removed, GitChangeColors.Brush(ChangeStatus.Removed), "fa-solid fa-minus"));
        if (modified > 0) pieces.Add(new GitStatPiece("~" + modified, GitChangeColors.Brush(ChangeStatus.Modified), "fa-solid fa-pen"));
        if (pieces.Count == 0) pieces.Add(new GitStatPiece("0", Brushes.Gray, string.Empty));
        return pieces;
    }

    // ---- the diagram ----
    public DiagramLayoutViewModel Layout { get; } = new();
    [ObservableProperty] private bool _showAllNodes = true;
    [ObservableProperty] private RelationshipGraph? _diffGraph;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ChangePosition))] private GitChangeRow? _selectedChange;
    /// <summary>
    /// E.g. the 2nd of 5 shows "2 / 5"; with no selection, or one the filter has hidden, IndexOf
    /// gives -1 and it shows "0 / 5".
    /// </summary>
    public string ChangePosition => Changes.Count == 0 ? "0 / 0" : $"{(SelectedChange is { } c ? Changes.IndexOf(c) + 1 : 0)} / {Changes.Count}";

    // ---- the changes panel ----
    public ObservableCollection<GitChangeRow> Changes { get; } = new();
    [ObservableProperty] private double _changesPanelWidth = 340;
    public int AddedCount => _diff?.Changes.Count(c => c.Status == ChangeStatus.Added) ?? 0;
    public int ModifiedCount => _diff?.Changes.Count(c => c.Status == ChangeStatus.Modified) ?? 0;
    public int RemovedCount => _diff?.Changes.Count(c => c.Status == ChangeStatus.Removed) ?? 0;
    public bool HasFilter => _statusFilter is not null;
    public bool IsFilterAdded => _statusFilter == nameof(ChangeStatus.Added);
    public bool IsFilterModified => _statusFilter == nameof(ChangeStatus.Modified);
    public bool IsFilterRemoved => _statusFilter == nameof(ChangeStatus.Removed);

    // ---- the code of one change ----
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBeforeTabActive), nameof(IsAfterTabActive), nameof(IsDiffTabActive))] private string _codeTab = "Diff";
    public bool IsBeforeTabActive => CodeTab == "Before";
    public bool IsAfterTabActive => CodeTab == "After";
    public bool IsDiffTabActive => CodeTab == "Diff";
    public bool HasDetail => SelectedChange is not null;
    public bool HasCodeDetail => HasBeforeCode || HasAfterCode;
    public string DetailTitle => SelectedChange?.Title ?? Loc.Get("Git_Ov_CodeHint");
    public string DetailSubtitle => SelectedChange?.Change.RelativePath ?? string.Empty;
    public string DetailKind => SelectedChange?.KindLabel ?? string.Empty;
    public IBrush DetailStatusBrush => SelectedChange?.StatusBrush ?? Brushes.Transparent;
    public IBrush DetailStatusSoftBrush => SelectedChange?.StatusSoftBrush ?? Brushes.Transparent;
    public string DetailCodeHint => SelectedChange?.Change.GrammarHint ?? string.Empty;
    public string BeforeCode => SelectedChange?.Change.BeforeCode ?? string.Empty;
    public string AfterCode => SelectedChange?.Change.AfterCode ?? string.Empty;
    public bool HasBeforeCode => BeforeCode.Length > 0;
    public bool HasAfterCode => AfterCode.Length > 0;
    /// <summary>
    /// The diff needs both sides; a change with only before or only after code has nothing to
    /// compare.
    /// </summary>
    public bool HasDiffView => HasBeforeCode && HasAfterCode;
    public IReadOnlyList<DiffLineRowViewModel> DiffLines { get; private set; } = [];
    /// <summary>
    /// Lines are joined with '\n' in list order, so background i in DiffLineBackgrounds belongs to
    /// line i of this document.
    /// </summary>
    public string DiffDocument => string.Join('\n', DiffLines.Select(l => l.Text));
    public IReadOnlyList<IBrush> DiffLineBackgrounds => DiffLines.Select(l => l.Background).ToList();

    protected override async Task LoadAsync()
    {
        // Cleared before each attempt, so a successful retry brings the body back.
        LoadError = string.Empty;
        if (!git.IsAvailable || !git.IsRepository(Repo))
        {
            // The message tells apart no Git at all from a folder that is not a repository.
            UnavailableText = Loc.Get(git.IsAvailable ? "Git_NotARepo" : "Git_NoGit");
            IsUnavailable = true;
            return;
        }
        IsUnavailable = false;
        try
        {
            Branches = (await Task.Run(() => git.GetBranches(Repo))).Select(b => new GitBranchRow(b)).ToList();
            // TooFewBranches is computed from Branches but is not tied to it by an attribute, so
            // its change is raised here.
            OnPropertyChanged(nameof(TooFewBranches));
            // Falls back to the first branch when none is current, and to null when there are
            // none.
            SelectedBranch = Branches.FirstOrDefault(b => b.IsCurrent) ?? Branches.FirstOrDefault();
            // IsLoaded is still false during the first load, so setting SelectedBranch above did
            // not start a second load; this call is the only one.
            await LoadCommitsAsync(reset: true);
        }
        catch (Exception ex)
        {
            // The error replaces the body through HasLoadError and ShowGitBody.
            LoadError = ex.Message;
        }
    }

    protected override void Clear()
    {
        Branches = [];
        Commits.Clear();
        // ShowDiff(null) also drops the filter, the changes list and the selected change.
        ShowDiff(null);
        BranchConflicts = [];
        Conflicts = [];
        MergeInfoText = ConflictBannerText = string.Empty;
        IsUnavailable = false;
    }

    partial void OnSelectedBranchChanged(GitBranchRow? value)
    {
        // Skipped during the first load, which loads commits itself; the load is not awaited, so
        // the branch change returns at once.
        if (IsLoaded) _ = LoadCommitsAsync(reset: true);
    }

    private async Task LoadCommitsAsync(bool reset)
    {
        IsLoadingCommits = true;
        try
        {
            // After a reset the skip below is 0, so the first page is loaded again.
            if (reset) Commits.Clear();
            // The rows already listed are skipped, e.g. 100 shown asks for commits 101 to 150.
            var skip = Commits.Count;
            var branch = SelectedBranch?.Name;
            // Fetched on a worker thread and added on return, newest first as the service gives
            // them.
            foreach (var commit in await Task.Run(() => git.GetCommits(Repo, branch, PageSize, skip))) Commits.Add(new GitCommitRow(commit));
        }
        finally
        {
            IsLoadingCommits = false;
        }
    }

    [RelayCommand]
    private Task LoadMoreCommits() => LoadCommitsAsync(reset: false);

    [RelayCommand]
    private async Task RetryLoad()
    {
        // Reset clears the shared load task, so EnsureLoadedAsync starts a fresh load instead of
        // returning the finished or failed one.
        Reset();
        await EnsureLoadedAsync();
    }

    [RelayCommand]
    private void ToggleCommitPanel() => IsCommitPanelOpen = !IsCommitPanelOpen;

    [RelayCommand]
    private void SelectCommitPanelTab(string? tab) => CommitPanelTab = tab ?? "Commits";

    [RelayCommand]
    private void SelectCentreTab(string? tab)
    {
        // Text that is not a number leaves the tab unchanged.
        if (int.TryParse(tab, out var i)) CentreTab = i;
    }

    [RelayCommand]
    private void SelectCodeTab(string? tab) => CodeTab = tab ?? "Diff";

    /// <summary>
    /// Picks a commit (A, then B) or unpicks it. One pick compares that commit with its parent;
    /// two compare the older with the newer.
    /// </summary>
    [RelayCommand]
    private async Task ToggleCommit(GitCommitRow? row)
    {
        if (row is null) return;
        // Unpicking frees the letter; the next pick takes "A" if no row holds it.
        if (row.IsPicked) row.Pick = string.Empty;
        else
        {
            var picked = Commits.Where(c => c.IsPicked).ToList();
            // With two already picked, the one higher in the list (the newer) is dropped before
            // the new row is picked.
            if (picked.Count == 2) picked[0].Pick = string.Empty;
            // The new row takes "B" when the remaining pick holds "A", and "A" otherwise.
            row.Pick = Commits.Any(c => c.Pick == "A") ? "B" : "A";
        }
        var chosen = Commits.Where(c => c.IsPicked).ToList();
        if (chosen.Count == 0)
        {
            ShowDiff(null);
            return;
        }
        // The list runs newest first: the later row is the older commit.
        var older = chosen[^1];
        var newer = chosen[0];
        // One commit alone is compared with its parent, or with the empty tree when it is the first.
        var from = chosen.Count == 2 ? older.Hash : await Task.Run(() => git.ParentHash(Repo, older.Hash)) ?? GitDiffService.EmptyTreeHash;
        await DiffAsync(from, newer.Hash);
    }

    private async Task DiffAsync(string from, string to)
    {
        IsDiffing = true;
        DiffProgress = Loc.Get("Git_Preparing");
        try
        {
            // Progress<T> posts each report to the context it was created on, so DiffProgress is
            // set back on the calling thread.
            var progress = new Progress<string>(p => DiffProgress = p);
            ShowDiff(await diffs.DiffCommitsAsync(Repo, from, to, progress: progress));
        }
        catch (Exception ex)
        {
            // A failed diff sets LoadError, which hides the body just as a failed load does.
            LoadError = ex.Message;
        }
        finally
        {
            IsDiffing = false;
        }
    }

    private void ShowDiff(GraphDiff? diff)
    {
        _diff = diff;
        // Every new diff starts unfiltered.
        _statusFilter = null;
        DiffGraph = diff?.Graph;
        FillChanges();
        SelectedChange = null;
        // An empty property name raises a change for every property, since most of them derive
        // from _diff.
        OnPropertyChanged(string.Empty);
    }

    private void FillChanges()
    {
        Changes.Clear();
        foreach (var change in _diff?.Changes ?? [])
            if (_statusFilter is null || change.Status.ToString() == _statusFilter) Changes.Add(new GitChangeRow(change));
    }

    [RelayCommand]
    private void SetStatusFilter(string? status)
    {
        _statusFilter = status;
        FillChanges();
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private void ClearFilter() => SetStatusFilter(null);

    /// <summary>Shows one change: marked in the list, its code, and alone on the diagram unless all are shown.</summary>
    [RelayCommand]
    private void SelectChange(GitChangeRow? row)
    {
        // The old row's mark is cleared first so only one row shows as selected.
        if (SelectedChange is { } old) old.IsSelected = false;
        SelectedChange = row;
        if (row is not null) row.IsSelected = true;
        // The line diff is rebuilt for each selection and emptied when nothing is picked.
        DiffLines = row is null ? [] : LineDiff(row.Change.BeforeCode, row.Change.AfterCode);
        // The whole graph shows when ShowAllNodes is on or the change has no node; otherwise only
        // the change's neighbourhood.
        DiffGraph = ShowAllNodes || row?.Change.NodeId is null ? _diff?.Graph : Narrow(row.Change);
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private void NextChange() => Step(+1);

    [RelayCommand]
    private void PrevChange() => Step(-1);

    private void Step(int by)
    {
        if (Changes.Count == 0) return;
        var at = SelectedChange is { } c ? Changes.IndexOf(c) : -1;
        // The index wraps both ways: with 5 changes, Next from index 4 gives 0; Prev with nothing
        // selected gives ((-2 % 5) + 5) % 5 = 3, the fourth row.
        SelectChange(Changes[((at + by) % Changes.Count + Changes.Count) % Changes.Count]);
    }

    [RelayCommand]
    private void ToggleShowAll()
    {
        ShowAllNodes = !ShowAllNodes;
        // The same row is selected again so the diagram is redrawn under the new setting.
        SelectChange(SelectedChange);
    }

    /// <summary>A node double-clicked on the diagram shows the change that touched it.</summary>
    [RelayCommand]
    private void FocusNodeChange(string? nodeId)
    {
        // The first change whose node or target node is the clicked one is chosen; a node no
        // change touched does nothing.
        if (Changes.FirstOrDefault(c => c.Change.NodeId == nodeId || c.Change.TargetNodeId == nodeId) is { } row) SelectChange(row);
    }

    /// <summary>The diagram cut down to one change's node, its partner and what joins them.</summary>
    private RelationshipGraph? Narrow(CodeChange change)
    {
        if (_diff?.Graph is not { } graph) return null;
        // Starts from both ends of the change; a null id never matches a node, so it adds nothing.
        var keep = new HashSet<string?> { change.NodeId, change.TargetNodeId };
        var edges = graph.Edges.Where(e => keep.Contains(e.SourceId) || keep.Contains(e.TargetId)).ToList();
        // Edges touching either end pull in their other end, e.g. for A and B with edges A–C and
        // D–E, C is kept and D–E is dropped.
        foreach (var e in edges) { keep.Add(e.SourceId); keep.Add(e.TargetId); }
        // The with-copy keeps the graph's other fields and replaces only its nodes and edges.
        return graph with { Nodes = graph.Nodes.Where(n => keep.Contains(n.Id)).ToList(), Edges = edges };
    }

    /// <summary>
    /// dx is subtracted, so a drag to the left widens the panel; e.g. 340 with dx of -400 gives
    /// 740, clamped to 640.
    /// </summary>
    public void ResizeChangesPanel(double dx) => ChangesPanelWidth = Math.Clamp(ChangesPanelWidth - dx, MinChangesPanel, MaxChangesPanel);

    /// <summary>Test-merges the incoming branch into the one shown and lists the files that would conflict.</summary>
    [RelayCommand]
    private async Task CheckMerge()
    {
        // Both the shown branch and an incoming branch must be chosen.
        if (SelectedBranch is not { } ours || MergeIncomingBranch is not { } theirs) return;
        IsCheckingMerge = true;
        try
        {
            var merge = await Task.Run(() => git.AnalyzeMerge(Repo, ours.Name, theirs.Name));
            // A null result lists no conflicts.
            Conflicts = merge?.Conflicts.Select(c => new GitConflictRow(c)).ToList() ?? [];
            ConflictBannerText = merge is { HasConflicts: true } ? Loc.Format("Git_ConflictWarning", theirs.Name, ours.Name, merge.Conflicts.Count) : string.Empty;
            // Three outcomes: unknown when there is no result or it was not analysed, empty when
            // there are conflicts (the banner says it instead), and the clean message otherwise.
            MergeInfoText = merge is null or { Analyzed: false } ? Loc.Get("Git_MergeUnknown")
                : merge.HasConflicts ? string.Empty : Loc.Format("Git_MergeClean", theirs.Name, ours.Name);
        }
        finally
        {
            IsCheckingMerge = false;
        }
    }

    [RelayCommand]
    private void ToggleConflicts() => IsConflictExpanded = !IsConflictExpanded;

    /// <summary>A conflicting file is shown on the Files tab's way: its hunk in the code view.</summary>
    [RelayCommand]
    private void SelectConflict(GitConflictRow? row)
    {
        if (row is null) return;
        // A change built from the conflict's hunk, put in AfterCode only, so the After tab is the
        // one with code.
        var change = new CodeChange { Kind = ChangeKind.FileModified, Status = ChangeStatus.Modified, Title = row.Name, RelativePath = row.FilePath, AfterCode = row.Conflict.Hunk };
        SelectChange(new GitChangeRow(change));
        // Tab 2 is the code view.
        CentreTab = 2;
        CodeTab = "After";
    }

    /// <summary>Test-merges every pair of local branches, in memory.</summary>
    [RelayCommand]
    private async Task ScanConflicts()
    {
        var local = Branches.Where(b => !b.Branch.IsRemote).ToList();
        // Each unordered pair once, with the earlier branch as base: n local branches give
        // n(n−1)/2 pairs, e.g. 4 give 6.
        var pairs = local.SelectMany((a, i) => local.Skip(i + 1).Select(b => (a, b))).ToList();
        IsScanningConflicts = true;
        var rows = new List<BranchConflictRow>();
        try
        {
            foreach (var (a, b) in pairs)
            {
                // The counter is 1-based, e.g. "1 of 6" for the first pair.
                ConflictScanProgress = Loc.Format("Git_ConflictScanProgress", rows.Count + 1, pairs.Count);
                var merge = await Task.Run(() => git.AnalyzeMerge(Repo, a.Name, b.Name));
                // The same three-way reading as CheckMerge, kept as a status so the summary can
                // count each kind.
                var status = merge is null or { Analyzed: false } ? ConflictScanStatus.Unknown
                    : merge.HasConflicts ? ConflictScanStatus.Conflict : ConflictScanStatus.Clean;
                rows.Add(new BranchConflictRow(a.Name, a.Branch.Tip, b.Name, b.Branch.Tip, status, merge?.Conflicts.Count ?? 0));
            }
        }
        finally
        {
            IsScanningConflicts = false;
            // Set in finally, so the pairs already tested show even if one merge throws;
            // conflicting pairs sort first and the rest keep scan order.
            BranchConflicts = rows.OrderByDescending(r => r.HasConflict).ToList();
            OnPropertyChanged(nameof(ConflictScanSummary));
        }
    }

    /// <summary>Opens a conflicting pair in the merge check of the commits panel.</summary>
    [RelayCommand]
    private async Task OpenConflictPair(BranchConflictRow? pair)
    {
        if (pair is null) return;
        CommitPanelTab = "Commits";
        // Once the tab is loaded, changing SelectedBranch also reloads that branch's commits
        // through OnSelectedBranchChanged.
        SelectedBranch = Branches.FirstOrDefault(b => b.Name == pair.BaseName);
        MergeIncomingBranch = Branches.FirstOrDefault(b => b.Name == pair.IncomingName);
        await CheckMerge();
        IsConflictExpanded = true;
    }

    private static IReadOnlyList<DiffLineRowViewModel> LineDiff(string before, string after)
    {
        // Two empty sides give no lines at all.
        if (before.Length == 0 && after.Length == 0) return [];
        var model = InlineDiffBuilder.Diff(before, after);
        // The counters are captured by the lambda, so the numbering is right only because ToList
        // enumerates the lines once, in order.
        int oldLine = 0, newLine = 0;
        // Inserted lines advance only the new number, deleted lines only the old, and the rest
        // both: e.g. context, deletion, insertion give (1,1), (2,–), (–,2).
        return model.Lines.Select(l => new DiffLineRowViewModel(l.Type switch
        {
            ChangeType.Inserted => new DiffLine(DiffLineKind.Added, l.Text, null, ++newLine),
            ChangeType.Deleted => new DiffLine(DiffLineKind.Removed, l.Text, ++oldLine),
            _ => new DiffLine(DiffLineKind.Context, l.Text, ++oldLine, ++newLine),
        })).ToList();
    }

    /// <summary>
    /// Hashes longer than seven characters are cut to their first seven.
    /// </summary>
    private static string Short(string hash) => hash.Length > 7 ? hash[..7] : hash;
}

/// <summary>One coloured count of the overview's structure card (+added, −removed, ~modified).</summary>
public sealed record GitStatPiece(string Text, IBrush Accent, string Icon)
{
    /// <summary>
    /// Only the gray zero piece is built without an icon.
    /// </summary>
    public bool HasIcon => Icon.Length > 0;
}

/// <summary>A layer or boundary the change touched, with how much.</summary>
public sealed record GitTouchRow(string Label, string Count, IBrush Accent, IBrush Soft)
{
    public static GitTouchRow Of(string label, string count, string paletteKind)
    {
        // Only the second colour of the palette pair is used.
        var (_, strip) = NodePalette.Hex(paletteKind);
        var color = Color.Parse(strip);
        // The soft brush is the same colour at 0.14 opacity.
        return new GitTouchRow(label, count, new SolidColorBrush(color), new SolidColorBrush(color, 0.14));
    }
}

/// <summary>A file the change touched that many others depend on.</summary>
public sealed record GitHubRow(string Name, string RelativePath, string DependentsText);

/// <summary>How a diagram places its boxes, chosen from its layout menu.</summary>
public sealed partial class DiagramLayoutViewModel : ObservableObject
{
    /// <summary>
    /// Diagrams start in the grid layout.
    /// </summary>
    [ObservableProperty]
    private RelationshipLayout _layoutMode = RelationshipLayout.Grid;
}

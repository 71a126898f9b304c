/*
 * Ranks call-graph pivots, either functions or whole files, by fan-in or fan-out. Loading builds
 * the pivot report off the UI thread, and Fill turns both the function and file lists into ranked
 * rows for the current sort. Scope only chooses which list is shown and which selection counts. A
 * sort change refills both lists, while a scope change keeps them and only drops the selections
 * and the file card. Selecting a row loads that file's details, if it exists under the source
 * root, into PivotFileViewModel. The open commands resolve a function row to its symbol, or pass a
 * file row's path, and raise events for the host to route to the Relationships tab.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.CallGraph;
using NorlaRix.Core.Files;
using NorlaRix.Core.Models;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Hotspots tab: the call graph's pivots — functions or whole files — ranked by impact
/// (fan-in) or weight (fan-out); the chosen one's file and history beside them, and each one
/// opened on the Relationships tab.
/// </summary>
public sealed partial class PivotsTabViewModel(IWorkspaceService workspace) : ExplorerTabViewModel(workspace)
{
    /// <summary>
    /// Null before loading and after Clear; Fill returns early while it is null.
    /// </summary>
    private PivotReport? _report;

    /// <summary>0 functions, 1 files.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCallableScope), nameof(IsFileScope), nameof(ShowImpactHint), nameof(ShowHeavyHint), nameof(ShowFileImpactHint), nameof(ShowFileHeavyHint))]
    private int _scope;

    /// <summary>0 impact (fan-in), 1 heavy (fan-out).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsImpactSort), nameof(IsHeavySort), nameof(ShowImpactHint), nameof(ShowHeavyHint), nameof(ShowFileImpactHint), nameof(ShowFileHeavyHint))]
    private int _sort;

    /// <summary>
    /// Both lists are filled whatever the scope, so switching scope needs no reload.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<PivotRowViewModel> _pivots = [];

    [ObservableProperty]
    private IReadOnlyList<FilePivotRowViewModel> _filePivots = [];

    /// <summary>
    /// The two selections are tracked apart; HasSelection reads only the one that matches the
    /// scope.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(HasNoSelection))]
    private PivotRowViewModel? _selectedPivot;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(HasNoSelection))]
    private FilePivotRowViewModel? _selectedFilePivot;

    /// <summary>The file of the chosen pivot, with its counts and history.</summary>
    [ObservableProperty]
    private PivotFileViewModel? _pivotFile;

    [ObservableProperty]
    private string _projectPath = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public bool IsCallableScope => Scope == 0;
    public bool IsFileScope => Scope == 1;
    public bool IsImpactSort => Sort == 0;
    public bool IsHeavySort => Sort == 1;
    public bool ShowImpactHint => IsCallableScope && IsImpactSort;
    public bool ShowHeavyHint => IsCallableScope && IsHeavySort;
    public bool ShowFileImpactHint => IsFileScope && IsImpactSort;
    public bool ShowFileHeavyHint => IsFileScope && IsHeavySort;
    /// <summary>
    /// With Scope 1, a selected function row and no file row, this is false.
    /// </summary>
    public bool HasSelection => IsCallableScope ? SelectedPivot is not null : SelectedFilePivot is not null;
    public bool HasNoSelection => !HasSelection;

    /// <summary>A pivot's symbol should be drawn on the Relationships tab.</summary>
    public event Action<CodeSymbol>? RelationshipsRequested;

    /// <summary>A pivot file (absolute path) should be drawn on the Relationships tab.</summary>
    public event Action<string>? FileRelationshipsRequested;

    protected override async Task LoadAsync()
    {
        // Task.Run keeps building the report off the UI thread; the work after the await updates
        // bound properties.
        _report = await Task.Run(() => Workspace.GetPivots());
        ProjectPath = Workspace.CurrentRepositoryPath ?? string.Empty;
        // The averages use "0.#", so 4.0 shows as "4" and 2.46 as "2.5".
        StatusMessage = Loc.Format("Pivots_Summary", _report.CallableCount, _report.AvgFanIn.ToString("0.#"), _report.AvgFanOut.ToString("0.#"));
        Fill();
    }

    protected override void Clear()
    {
        _report = null;
        Pivots = [];
        FilePivots = [];
        PivotFile = null;
        StatusMessage = string.Empty;
    }

    private void Fill()
    {
        if (_report is null) return;
        var root = Workspace.CurrentSourcePath ?? string.Empty;
        // Rank comes from list position, so the first row is rank 1; root is passed so each row
        // can show its location relative to the source root.
        Pivots = (IsImpactSort ? _report.Impact : _report.Heavy).Select((p, i) => new PivotRowViewModel(p, i + 1, root)).ToList();
        FilePivots = (IsImpactSort ? _report.FileImpact : _report.FileHeavy).Select((p, i) => new FilePivotRowViewModel(p, i + 1, root)).ToList();
        // The rows are new objects, so old selections are dropped; the change handlers then clear
        // the file card.
        SelectedPivot = null;
        SelectedFilePivot = null;
    }

    [RelayCommand]
    private void SetScope(string? index)
    {
        // The view passes the index as a string; a value that does not parse is ignored.
        if (!int.TryParse(index, out var scope)) return;
        Scope = scope;
        // Dropping both selections and the card keeps a card from the other scope from staying on
        // screen.
        PivotFile = null;
        SelectedPivot = null;
        SelectedFilePivot = null;
    }

    [RelayCommand]
    private void SetSort(string? index)
    {
        if (!int.TryParse(index, out var sort)) return;
        Sort = sort;
        // Sort picks which report lists fill the rows, so a change rebuilds them, which also
        // clears the selections.
        Fill();
    }

    /// <summary>
    /// A function row with no FilePath shows no file card.
    /// </summary>
    partial void OnSelectedPivotChanged(PivotRowViewModel? value) =>
        PivotFile = value?.FilePath is { } path ? PivotFileFor(path) : null;

    partial void OnSelectedFilePivotChanged(FilePivotRowViewModel? value) =>
        PivotFile = value is null ? null : PivotFileFor(value.Path);

    private PivotFileViewModel? PivotFileFor(string path)
    {
        // The path is resolved against the source root. If the file is not on disk, this returns
        // null, so a row can be selected with no card shown.
        var full = Path.Combine(Workspace.CurrentSourcePath ?? string.Empty, path);
        return File.Exists(full) ? new PivotFileViewModel(Workspace.GetFileDetails(full)) : null;
    }

    [RelayCommand]
    private void OpenRelationships(PivotRowViewModel? row)
    {
        if (row is null) return;
        // Looking up by the short name can return several symbols; FullName picks the exact one,
        // and when nothing matches, no event is raised.
        var symbol = Workspace.FindDefinitions(row.Name).FirstOrDefault(s => s.FullName == row.FullName);
        if (symbol is not null) RelationshipsRequested?.Invoke(symbol);
    }

    /// <summary>The chosen pivot's card button; the same as double-clicking it in the list.</summary>
    [RelayCommand]
    private void OpenPivotRelationships(PivotRowViewModel? row) => OpenRelationships(row);

    [RelayCommand]
    private void OpenFileRelationships(FilePivotRowViewModel? row)
    {
        // Passes the path as the report gave it, which is the same value the row's file card is
        // resolved from.
        if (row is not null) FileRelationshipsRequested?.Invoke(row.Path);
    }
}

/// <summary>One file in the files ranking, drawn with the same row as a function pivot.</summary>
public sealed class FilePivotRowViewModel
{
    /// <summary>
    /// PivotVisuals.Kind supplies the kind label and its two brushes as one tuple.
    /// </summary>
    public FilePivotRowViewModel(FilePivot p, int rank, string root)
    {
        (KindText, KindBrush, KindSoft) = PivotVisuals.Kind(p.Kind);
        Path = p.Path;
        Rank = rank;
        Name = p.Name;
        // Location is only for display; Path keeps the report's value for lookups and events.
        Location = Display.RelativePath(p.Path, root);
        // "N0" adds group separators with no decimals, so 12345 shows as "12,345" under an English
        // culture.
        FanInText = p.FanIn.ToString("N0");
        FanOutText = p.FanOut.ToString("N0");
    }

    public string Path { get; }
    public int Rank { get; }
    public string Name { get; }
    public string Location { get; }
    public string FanInText { get; }
    public string FanOutText { get; }
    public string KindText { get; }
    /// <summary>
    /// A kind with empty text hides the badge.
    /// </summary>
    public bool HasKind => KindText.Length > 0;
    public IBrush KindBrush { get; }
    public IBrush KindSoft { get; }

    /// <summary>A file carries no role badge of its own.</summary>
    public bool HasRole => false;
}

/// <summary>The chosen pivot's file: its counts and its git history.</summary>
public sealed class PivotFileViewModel(FileDetails file)
{
    /// <summary>
    /// A history with zero commits is treated as none, so HasGit is false and every git text below
    /// is empty.
    /// </summary>
    private readonly NorlaRix.Core.Git.GitFileHistory? _git = file.Git is { CommitCount: > 0 } git ? git : null;

    public string FileName => file.Name;
    public string RelativePath => file.RelativePath;
    public string Icon => FileIconCatalog.For(file.Name).Icon;
    /// <summary>
    /// A new brush is built on each read, from the same catalog entry that supplies Icon.
    /// </summary>
    public IBrush IconBrush => new SolidColorBrush(FileIconCatalog.For(file.Name).Color);

    /// <summary>
    /// The tiles are built again on each read; the dependency tiles show the list counts, not the
    /// lists.
    /// </summary>
    public IReadOnlyList<MetricTileViewModel> Metrics =>
    [
        new("fa-solid fa-align-left", file.Lines.ToString("N0"), Loc.Get("Files_Metric_Lines"), Color.Parse("#61AFEF")),
        new("fa-solid fa-cube", file.Symbols.ToString("N0"), Loc.Get("Files_Metric_Symbols"), Color.Parse("#C678DD")),
        new("fa-solid fa-arrow-right-from-bracket", file.Dependencies.Count.ToString("N0"), Loc.Get("Pivots_DependsOn"), Color.Parse("#E5C07B")),
        new("fa-solid fa-arrow-right-to-bracket", file.Dependents.Count.ToString("N0"), Loc.Get("Pivots_DependedOnBy"), Color.Parse("#98C379")),
    ];

    public bool HasGit => _git is not null;
    /// <summary>
    /// With 1234 commits and 3 authors, this reads "1,234 commits · 3 authors" under an English
    /// culture.
    /// </summary>
    public string GitSummary => _git is { } g ? $"{g.CommitCount:N0} commits · {g.AuthorCount:N0} authors" : string.Empty;
    public bool HasFirstAdded => _git?.FirstAddedDate is not null;
    public string FirstAddedDate => _git?.FirstAddedDate is { } d ? Display.RelativeTime(d) : string.Empty;
    /// <summary>
    /// The tooltip gives the exact local date next to the relative text shown by FirstAddedDate.
    /// </summary>
    public string FirstAddedTooltip => _git?.FirstAddedDate is { } d ? d.ToLocalTime().ToString("yyyy-MM-dd") : string.Empty;
    public string LastTouchedDate => _git?.Last is { } c ? Display.RelativeTime(c.Date) : string.Empty;
    public string LastAuthor => _git?.Last?.Author ?? string.Empty;
    /// <summary>
    /// Takes the upper-cased first letter of each of the first two words, so "first second third"
    /// gives "FS"; an empty author gives an empty string.
    /// </summary>
    public string AuthorInitials => string.Concat(LastAuthor.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
    public string LastCommitSummary => _git?.Last?.Message ?? string.Empty;
}

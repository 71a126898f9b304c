/*
 * Two tab view models for the Improve page. ImproveTabViewModel switches between the Checks and
 * Dead code sub-tabs and loads whichever one is shown. ChecksViewModel runs the advice checks on a
 * worker thread and turns the report, together with any stored AI guidance, into finding,
 * category, skip and dismissal rows; it reruns the checks after each dismissal or restore. An
 * explanation request can be cancelled through a token source that is held only while the request
 * runs. The remaining classes are row view models, built from report items and then read.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Advice;
using NorlaRix.Core.Semantic;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.Services;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>The Improve tab: Checks and Dead code.</summary>
public sealed partial class ImproveTabViewModel(IWorkspaceService workspace, ChecksViewModel checks, DeadCodeTabViewModel deadCode)
    : ExplorerTabViewModel(workspace)
{
    /// <summary>0 Checks, 1 Dead code.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChecksTabActive), nameof(IsDeadCodeTabActive))]
    private int _selectedSubTab;

    public ChecksViewModel Checks { get; } = checks;

    public DeadCodeTabViewModel DeadCode { get; } = deadCode;

    public bool IsChecksTabActive => SelectedSubTab == 0;

    public bool IsDeadCodeTabActive => SelectedSubTab == 1;

    [RelayCommand]
    private async Task SelectSubTab(string? index)
    {
        // Text that is not a number is ignored, but any integer is accepted. "2" would set
        // SelectedSubTab to 2, so neither flag is true and Checks loads.
        if (!int.TryParse(index, out var i)) return;
        SelectedSubTab = i;
        // Only index 1 loads Dead code; every other index loads Checks.
        await (i == 1 ? DeadCode.EnsureLoadedAsync() : Checks.EnsureLoadedAsync());
    }

    /// <summary>
    /// This follows the same rule as SelectSubTab, so the sub-tab on screen is the one loaded.
    /// </summary>
    protected override Task LoadAsync() => IsDeadCodeTabActive ? DeadCode.EnsureLoadedAsync() : Checks.EnsureLoadedAsync();

    protected override void Clear()
    {
        // Both sub-tabs are reset, whichever one is shown.
        Checks.Reset();
        DeadCode.Reset();
    }
}

/// <summary>
/// The Checks view: the checks run on demand over the index and history; findings by category,
/// each with its evidence, dismissed and restored; and the AI's ordering and notes ("Explain").
/// </summary>
public sealed partial class ChecksViewModel(IWorkspaceService workspace, ISemanticPrompt semantic, SemanticScopeGate gate)
    : ExplorerTabViewModel(workspace)
{
    /// <summary>
    /// This is the last report fetched successfully, and it is null before the first run and after
    /// Clear. A failed run leaves the previous report here.
    /// </summary>
    private AdviceReport? _report;
    /// <summary>
    /// Non-null only while Explain is awaiting, so CancelExplain does nothing at other times.
    /// </summary>
    private CancellationTokenSource? _explaining;

    [ObservableProperty]
    private string _projectPath = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowIntro))]
    private bool _hasRun;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowExplainButton))]
    private bool _isRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowExplainButton))]
    private bool _isExplaining;

    [ObservableProperty]
    private string _explainStatus = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<AdviceCategoryViewModel> _categories = [];

    [ObservableProperty]
    private IReadOnlyList<AdviceFindingViewModel> _findings = [];

    [ObservableProperty]
    private IReadOnlyList<AdviceSkipViewModel> _skips = [];

    [ObservableProperty]
    private IReadOnlyList<AdviceDismissalViewModel> _dismissals = [];

    [ObservableProperty]
    private IReadOnlyList<AdviceBlindSpot> _blindSpots = [];

    [ObservableProperty]
    private AppGuidance? _guidance;

    [ObservableProperty]
    private string _guidanceWarning = string.Empty;

    public bool ShowIntro => !HasRun;
    public bool HasError => ErrorMessage.Length > 0;
    /// <summary>
    /// The error check hides a report kept from an earlier run when the latest run failed.
    /// </summary>
    public bool HasResults => HasRun && _report is not null && !HasError;
    public bool ShowNothingFound => HasResults && _report!.Findings.Count == 0;
    public string PassedSummary => _report is { Clear.Count: > 0 } r ? Loc.Format("Improve_ClearNote", r.Clear.Count) : string.Empty;
    public bool HasSkips => Skips.Count > 0;
    public bool HasDismissals => Dismissals.Count > 0;
    public bool IsExplainLocked => !gate.CanCompute;
    /// <summary>
    /// Hidden while checks run or an explanation is under way, so a second request cannot start.
    /// </summary>
    public bool ShowExplainButton => HasResults && _report!.Findings.Count > 0 && semantic.IsAvailable && !IsExplaining && !IsRunning;
    public bool ShowNoAgentHint => HasResults && _report!.Findings.Count > 0 && !semantic.IsAvailable;
    public bool HasGuidance => Guidance is { HasNotes: true };
    public IReadOnlyList<string> GuidanceSteps =>
        Guidance?.Order.Select(id => AdviceCatalog.Find(id)?.Title ?? id).ToList() ?? [];
    public string GuidanceSummary => Loc.Format("Guidance_StartHere_Body", semantic.ProviderName);
    public bool HasGuidanceNote => HasGuidance;
    public string GuidanceNote => Guidance is { } g ? Loc.Format("Guidance_Attribution", g.Model, g.ComputedUtc.ToLocalTime().ToString("yyyy-MM-dd")) : string.Empty;
    public bool HasGuidanceWarning => HasGuidance && GuidanceWarning.Length > 0;

    protected override Task LoadAsync()
    {
        // Loading only records the path; the checks themselves run when Run is invoked.
        ProjectPath = Workspace.CurrentRepositoryPath ?? string.Empty;
        return Task.CompletedTask;
    }

    protected override void Clear()
    {
        _report = null;
        HasRun = false;
        ErrorMessage = string.Empty;
        Findings = [];
        Categories = [];
        Guidance = null;
        // Everything the page shows derives from the report and the guidance.
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private async Task Run()
    {
        IsRunning = true;
        ErrorMessage = string.Empty;
        try
        {
            // Task.Run keeps the checks off the UI thread.
            _report = await Task.Run(Workspace.GetAdvice);
            // A new run always resets the category filter to All.
            Show(selected: null);
        }
        catch (Exception ex)
        {
            // _report still holds the previous report, but HasResults turns false because of the
            // error.
            ErrorMessage = ex.Message;
        }
        finally
        {
            // HasRun is set even on failure, so the intro is replaced by the error.
            HasRun = true;
            IsRunning = false;
            // Everything the page shows derives from the report and the guidance.
            OnPropertyChanged(string.Empty);
        }
    }

    private void Show(AdviceCategory? selected)
    {
        if (_report is null) return;
        var root = Workspace.CurrentSourcePath ?? string.Empty;
        // The plan pairs the stored guidance with the findings it does not explain. With 3
        // unexplained findings, the warning is formatted with 3.
        var plan = semantic.GuidancePlanFor(root, _report);
        Guidance = plan.Stored;
        GuidanceWarning = plan.Unexplained.Count > 0 ? Loc.Format("Guidance_Stale", plan.Unexplained.Count) : string.Empty;

        // Every finding is built once, in priority order; the filter and the chip counts both
        // start from this full list.
        var all = _report.InPriorityOrder.Select(f => new AdviceFindingViewModel(f, root, Guidance?.For(f.CheckId))).ToList();
        Findings = all.Where(f => selected is null || f.Category == selected).ToList();
        // The null entry is the All chip. Real categories follow in enum order, and only those
        // with findings are listed. With 3 Security and 2 Testing findings and Security selected,
        // Findings holds 3 and the chips read All 5, Security 3, Testing 2.
        Categories = new AdviceCategory?[] { null }
            .Concat(Enum.GetValues<AdviceCategory>().Where(c => all.Any(f => f.Category == c)).Cast<AdviceCategory?>())
            .Select(c => new AdviceCategoryViewModel(c, all.Count(f => c is null || f.Category == c)) { IsSelected = c == selected })
            .ToList();
        Skips = _report.CouldNotRun.Select(s => new AdviceSkipViewModel(s)).ToList();
        Dismissals = _report.Dismissed.Select(d => new AdviceDismissalViewModel(d)).ToList();
        BlindSpots = AdviceCatalog.NotChecked;
        // Everything the page shows derives from the report and the guidance.
        OnPropertyChanged(string.Empty);
    }

    [RelayCommand]
    private void SelectCategory(AdviceCategoryViewModel? category) => Show(category?.Category);

    /// <summary>Stops reporting a whole check.</summary>
    [RelayCommand]
    private Task Dismiss(AdviceFindingViewModel? finding)
    {
        if (finding is null) return Task.CompletedTask;
        // The dismissal is recorded first, then the whole run repeats so the report reflects it.
        Workspace.DismissAdvice(new AdviceDismissal(finding.CheckId));
        return Run();
    }

    /// <summary>Stops reporting a check at one file.</summary>
    [RelayCommand]
    private Task DismissItem(AdviceEvidenceViewModel? item)
    {
        if (item is null) return Task.CompletedTask;
        // This dismissal carries the evidence's file path, so it applies at that one file only.
        Workspace.DismissAdvice(new AdviceDismissal(item.CheckId, item.ElementPath));
        return Run();
    }

    [RelayCommand]
    private Task Restore(AdviceDismissalViewModel? dismissal)
    {
        if (dismissal is null) return Task.CompletedTask;
        Workspace.RestoreAdvice(dismissal.Dismissal);
        return Run();
    }

    /// <summary>Asks the local agent to order and explain the findings (Pro or the demo, after a confirmation).</summary>
    [RelayCommand]
    private async Task Explain()
    {
        if (_report is null) return;
        // A fresh source is made for each request, and CancelExplain cancels through it.
        _explaining = new CancellationTokenSource();
        IsExplaining = true;
        ExplainStatus = Loc.Format("Guidance_Explaining", semantic.ProviderName);
        try
        {
            var identity = Workspace.GetAppIdentity();
            // The app name is passed only when it is non-empty; a missing identity sends an empty
            // kind.
            var outcome = await semantic.ExplainAsync(Workspace.CurrentSourcePath ?? string.Empty, _report,
                identity is { Name.Length: > 0 } ? identity.Name : null, identity?.Kind ?? string.Empty, _explaining.Token);
            // The failure text is shown only when no guidance came back and the failure is not
            // None. Any new guidance is read back through Show, not from this outcome.
            ExplainStatus = outcome is { Guidance: null, Failure: not NorlaRix.Semantic.SemanticFailure.None } ? Loc.Get("Guidance_Failed") : string.Empty;
        }
        catch (OperationCanceledException)
        {
            // A cancelled request clears the status and shows no failure.
            ExplainStatus = string.Empty;
        }
        finally
        {
            IsExplaining = false;
            _explaining = null;
            // The selected chip is looked up before Show rebuilds Categories, so the filter
            // survives the refresh. If no chip is selected, All is shown.
            Show(Categories.FirstOrDefault(c => c.IsSelected)?.Category);
        }
    }

    [RelayCommand]
    private void CancelExplain() => _explaining?.Cancel();

    [RelayCommand]
    private void DiscardGuidance()
    {
        semantic.DiscardGuidance(Workspace.CurrentSourcePath ?? string.Empty);
        // This re-shows the same category so the findings lose their guidance text without
        // resetting the filter.
        Show(Categories.FirstOrDefault(c => c.IsSelected)?.Category);
    }
}

/// <summary>A category chip: all findings, or one category, with its count.</summary>
public sealed class AdviceCategoryViewModel(AdviceCategory? category, int count)
{
    /// <summary>
    /// The chip's two brushes are looked up once, when the chip is built.
    /// </summary>
    private readonly (IBrush Brush, IBrush Soft) _tint = PivotVisuals.Category(category);

    public AdviceCategory? Category { get; } = category;
    public bool IsSelected { get; init; }
    /// <summary>
    /// A null category gives the key "Improve_Category_All"; otherwise the enum name is appended,
    /// as in "Improve_Category_Security".
    /// </summary>
    public string ShortLabel => Loc.Get("Improve_Category_" + (Category?.ToString() ?? "All"));
    public string SelectedCount => count.ToString();
    public string IconValue => Category switch
    {
        AdviceCategory.Security => "fa-solid fa-shield-halved",
        AdviceCategory.Testing => "fa-solid fa-vial",
        AdviceCategory.Architecture => "fa-solid fa-sitemap",
        AdviceCategory.Maintainability => "fa-solid fa-screwdriver-wrench",
        AdviceCategory.Foundations => "fa-solid fa-cubes",
        _ => "fa-solid fa-list",
    };
    public IBrush ChipBackground => IsSelected ? _tint.Soft : Brushes.Transparent;
    public IBrush ChipBorderBrush => _tint.Brush;
    public IBrush ChipForeground => _tint.Brush;
    /// <summary>
    /// A selected chip gets a thicker border.
    /// </summary>
    public Thickness ChipBorderThickness => new(IsSelected ? 1.5 : 1);
    public FontWeight ChipFontWeight => IsSelected ? FontWeight.SemiBold : FontWeight.Normal;
}

/// <summary>One check that fired: what it measured, where, and what to do next.</summary>
public sealed class AdviceFindingViewModel
{
    public AdviceFindingViewModel(AdviceFinding finding, string root, string? guidance)
    {
        // Every finding's CheckId must be in the catalog; the next line reads the found check
        // without a null check.
        var check = AdviceCatalog.Find(finding.CheckId)!;
        CheckId = finding.CheckId;
        Category = check.Category;
        (Accent, AccentSoft) = PivotVisuals.Category(check.Category);
        (PriorityText, PriorityBrush, PrioritySoft) = PivotVisuals.Priority(check.Priority);
        Icon = check.Icon;
        Title = check.Title;
        Summary = finding.Summary;
        NextStep = check.Advice;
        Limits = check.Limits;
        CountText = finding.Count.ToString("N0");
        // The text is empty unless Hidden is above zero.
        HiddenText = finding.Hidden > 0 ? Loc.Format("Improve_AndMore", finding.Hidden) : string.Empty;
        Guidance = guidance ?? string.Empty;
        // All evidence goes into a single group. A finding with no evidence gets no group, so
        // HasEvidenceGroups is false.
        EvidenceGroups = finding.Evidence.Count == 0 ? [] :
            [new AdviceEvidenceGroupViewModel(finding.Evidence.Select(e => new AdviceEvidenceViewModel(finding.CheckId, e, root)).ToList())];
    }

    public string CheckId { get; }
    public AdviceCategory Category { get; }
    public string Icon { get; }
    public IBrush Accent { get; }
    public IBrush AccentSoft { get; }
    public string Title { get; }
    public string PriorityText { get; }
    public IBrush PriorityBrush { get; }
    public IBrush PrioritySoft { get; }
    public string CountText { get; }
    public string Summary { get; }
    public string NextStep { get; }
    public bool HasNextStep => NextStep.Length > 0;
    public bool HasCheckId => CheckId.Length > 0;
    public IReadOnlyList<AdviceEvidenceGroupViewModel> EvidenceGroups { get; }
    public bool HasEvidenceGroups => EvidenceGroups.Count > 0;
    public string HiddenText { get; }
    public bool HasHidden => HiddenText.Length > 0;
    public string Guidance { get; }
    public bool HasGuidance => Guidance.Length > 0;
    public string Limits { get; }
}

/// <summary>The places a finding was measured at.</summary>
public sealed class AdviceEvidenceGroupViewModel(IReadOnlyList<AdviceEvidenceViewModel> evidence)
{
    /// <summary>
    /// Groups never carry a description.
    /// </summary>
    public string Description => string.Empty;
    public bool HasDescription => false;
    public IReadOnlyList<AdviceEvidenceViewModel> Evidence { get; } = evidence;
}

/// <summary>One place: the file (and symbol, line) and why it counts; it can be hidden on its own.</summary>
public sealed class AdviceEvidenceViewModel(string checkId, AdviceEvidence evidence, string root)
{
    public string CheckId { get; } = checkId;
    /// <summary>
    /// The raw file is kept for dismissal. Evidence without a file leaves it empty, which turns
    /// CanDismiss off.
    /// </summary>
    public string ElementPath { get; } = evidence.File ?? string.Empty;
    public string Element { get; } = (string.IsNullOrEmpty(evidence.File) ? evidence.Symbol ?? string.Empty
            : Path.IsPathRooted(evidence.File) ? Display.RelativePath(evidence.File, root) : evidence.File)
        + (evidence.Line > 0 ? ":" + evidence.Line : string.Empty);
    public bool HasElement => Element.Length > 0;
    public string Note { get; } = evidence.Reason ?? string.Empty;
    public bool HasNote => Note.Length > 0;
    public bool CanDismiss => ElementPath.Length > 0;
}

/// <summary>A check that could not run here, and why.</summary>
public sealed class AdviceSkipViewModel(AdviceSkip skip)
{
    /// <summary>
    /// A check missing from the catalog gets this fallback icon, and its raw id as the title.
    /// </summary>
    public string IconKind => AdviceCatalog.Find(skip.CheckId)?.Icon ?? "fa-solid fa-circle-minus";
    public string Title => AdviceCatalog.Find(skip.CheckId)?.Title ?? skip.CheckId;
    public string Description => skip.Reason;
}

/// <summary>A check, or a check at one file, the user has hidden.</summary>
public sealed class AdviceDismissalViewModel(AdviceDismissal dismissal)
{
    public AdviceDismissal Dismissal { get; } = dismissal;
    /// <summary>
    /// A whole-check dismissal shows only the title; a per-file one adds a dash and the evidence.
    /// </summary>
    public string Description => (AdviceCatalog.Find(dismissal.CheckId)?.Title ?? dismissal.CheckId)
        + (dismissal.IsWholeCheck ? string.Empty : " — " + dismissal.Evidence);
}

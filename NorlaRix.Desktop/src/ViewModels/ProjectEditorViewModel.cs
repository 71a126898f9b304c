using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Git;
using NorlaRix.Core.Stacks;
using NorlaRix.Desktop.Localization;
using NorlaRix.Desktop.Services;
using NorlaRix.Desktop.ViewModels.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// Backs the project editor window. Owns a <b>copy</b> of the name and path fields.
/// Nothing here touches the live <see cref="ProjectViewModel"/> until the user saves, so a
/// cancelled edit — and a failed save — leave the project exactly as it was.
/// </summary>
public sealed partial class ProjectEditorViewModel(IFolderPicker picker, IStackDetector stacks, IGitService git) : ObservableObject
{
    private readonly IFolderPicker _picker = picker;
    private readonly IStackDetector _stacks = stacks;
    private readonly IGitService _git = git;

    // Detection results are held separately so a name edit never disturbs them.
    private string? _language;
    private string? _framework;

    /// <summary>
    /// CanSave reads this, so each edit re-queries SaveCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _name = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _path = string.Empty;

    /// <summary>The branches the chosen project has; empty when it is not a Git repository.</summary>
    public ObservableCollection<BranchChoice> Branches { get; } = new();

    [ObservableProperty]
    private BranchChoice? _selectedBranch;

    /// <summary>True when the chosen folder is a Git repository, so there is a branch to pick.</summary>
    public bool HasBranches => Branches.Count > 1;

    /// <summary>
    /// True once a stack has been detected for the chosen folder. Lets the view show the
    /// detection summary only when there is something to say — and stops the previous
    /// summary hanging around after Browse picks somewhere with no recognisable project.
    /// </summary>
    [ObservableProperty]
    private bool _hasDetection;

    [ObservableProperty]
    private string _detectedSummary = string.Empty;

    [ObservableProperty]
    private IBrush _detectedBrush = LanguagePalette.BrushFor(null);

    [ObservableProperty]
    private IBrush _detectedSoftBrush = LanguagePalette.SoftBrushFor(null);

    /// <summary>
    /// Where the new project comes from. Defaults to an existing folder — that is how the
    /// editor has always worked, so the Git variant is opt-in rather than in the way.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocalSource))]
    private bool _isGitSource;

    /// <summary>The symmetric flag, for binding a local option's <c>IsChecked</c> to.</summary>
    public bool IsLocalSource => !IsGitSource;

    [RelayCommand]
    private void UseLocalSource() => IsGitSource = false;

    [RelayCommand]
    private void UseGitSource() => IsGitSource = true;

    // ---- clone ----------------------------------------------------------------

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CloneCommand))]
    private string _gitUrl = string.Empty;

    /// <summary>True while the clone runs — locks the URL field and shows the progress panel.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CloneCommand))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isCloning;

    /// <summary>The progress line the run reports — empty until the first one lands.</summary>
    [ObservableProperty]
    private string _cloneStatus = string.Empty;

    /// <summary>Optional parent directory; empty means the platform clone root.</summary>
    [ObservableProperty]
    private string _gitDestination = string.Empty;

    /// <summary>The run's failure, already worded; empty while it has not failed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCloneError))]
    private string _cloneError = string.Empty;

    /// <summary>Drives the conditional error row in the view.</summary>
    public bool HasCloneError => CloneError.Length > 0;

    /// <summary>Why the last folder pick could not be used; empty while it could.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPickError))]
    private string _pickError = string.Empty;

    /// <summary>Drives the conditional pick error row in the view.</summary>
    public bool HasPickError => PickError.Length > 0;

    [RelayCommand]
    private async Task BrowseGitDestinationAsync()
    {
        var pick = await _picker.PickAsync("Choose where to clone the repository");
        // An empty path that is not Unreachable is a dismissed dialog, so the earlier destination
        // and error are left as they were.
        if (!string.IsNullOrEmpty(pick.Path))
        { PickError = string.Empty; GitDestination = pick.Path; }
        else if (pick.Unreachable)
            PickError = Loc.Get("Dialog_PickNotLocal");
    }

    /// <summary>
    /// A whitespace-only URL counts as empty.
    /// </summary>
    private bool CanClone => !IsCloning && !string.IsNullOrWhiteSpace(GitUrl);

    [RelayCommand(CanExecute = nameof(CanClone))]
    private async Task CloneAsync()
    {
        // Setting this first disables both Clone and Save through their NotifyCanExecuteChangedFor
        // hooks, so a second click cannot start a parallel run.
        IsCloning = true;
        CloneError = string.Empty;
        CloneStatus = string.Empty;
        // Clearing Path makes CanSave false until the clone succeeds, even if an earlier pick is
        // still on disk.
        Path = string.Empty;          // a finished clone is what sets it, not a stale pick
        HasDetection = false;

        // Progress<T> posts each report through the context captured here, so the status line can
        // be set from whatever thread the clone reports on.
        var progress = new Progress<GitCloneProgress>(progress => CloneStatus = Describe(progress));
        // A blank destination becomes null and is passed on that way. The URL and destination are
        // trimmed so surrounding spaces never reach git.
        string? destination = string.IsNullOrWhiteSpace(GitDestination) ? null : GitDestination.Trim();
        // ConfigureAwait(true) resumes on the captured context, so the property writes below raise
        // change notifications on the thread that started the clone, normally the UI thread.
        var run = await _git.CloneAsync(GitUrl.Trim(), progress, destination).ConfigureAwait(true);

        // This is reset before the outcome is checked, so the URL unlocks and Clone re-enables on
        // failure as well as on success.
        IsCloning = false;
        CloneStatus = string.Empty;

        if (!run.Success || run.LocalPath is null)
        {
            CloneError = ErrorText(run);
            return;
        }

        // "Provide the project" — the cloned folder is the project from here on, so SaveCommand
        // enables and every step (name, detection, branches) works off the same Path.
        Path = run.LocalPath;
        // A name the user already typed is kept. Otherwise the remote's name is used, or the clone
        // folder's name when the URL does not parse.
        if (string.IsNullOrWhiteSpace(Name))
            Name = GitRemoteInfo.Parse(GitUrl)?.Name ?? FolderName(run.LocalPath);
        RunDetection(run.LocalPath);
        LoadBranches(run.LocalPath);
    }

    /// <summary>A progress event, worded for the status line while the clone runs.</summary>
    private static string Describe(GitCloneProgress progress) => progress.Stage switch
    {
        GitCloneStage.UpdatingExistingClone => Loc.Get("Clone_Progress_Updating"),
        GitCloneStage.Cloning => Loc.Format("Clone_Progress_Cloning", progress.Host ?? "", progress.Repository ?? ""),
        GitCloneStage.RetryingWithCredentials => Loc.Get("Clone_Progress_Retrying"),
        _ => progress.Line ?? string.Empty,
    };

    /// <summary>A failure, worded for the error row — fixed text except where the cause is specific.</summary>
    private static string ErrorText(GitCloneResult result) => result.Reason switch
    {
        GitCloneFailure.GitUnavailable => Loc.Get("Clone_Error_NoGit"),
        GitCloneFailure.NotARepositoryUrl => Loc.Get("Clone_Error_BadUrl"),
        GitCloneFailure.DestinationNotEmpty => Loc.Format("Clone_Error_FolderNotEmpty", result.Subject ?? ""),
        GitCloneFailure.Cancelled => Loc.Get("Clone_Error_Cancelled"),
        GitCloneFailure.NoStoredCredential => Loc.Format("Clone_Error_NoCredential", result.Subject ?? ""),
        GitCloneFailure.AuthFailed => Detailed("Clone_Error_AuthFailed", result.Detail),
        GitCloneFailure.Unexpected => Detailed("Clone_Error_Unexpected", result.Detail),
        _ => Detailed("Clone_Error_Failed", result.Detail),
    };

    /// <summary>A fixed sentence, with captured git output appended when there is any.</summary>
    private static string Detailed(string key, string? detail) =>
        string.IsNullOrWhiteSpace(detail) ? Loc.Get("Clone_Error_Failed_Plain") : Loc.Format(key, detail);

    // SaveCommand enables only when the copied fields would actually persist — and while a
    // clone runs the URL is locked, so capturing it half-done is refused outright.
    private bool CanSave => !IsCloning && !string.IsNullOrWhiteSpace(Name)
        && !string.IsNullOrWhiteSpace(Path) && System.IO.Directory.Exists(Path);

    [RelayCommand]
    private async Task BrowseAsync()
    {
        var pick = await _picker.PickAsync("Select project folder");
        // Unreachable means the chosen folder is off this machine — say so, here and nowhere else.
        if (pick.Unreachable) { PickError = Loc.Get("Dialog_PickNotLocal"); return; }

        PickError = string.Empty;                   // a working pick clears it
        // A missing folder is ignored after the error is cleared, so the previous Path and
        // detection stay in place.
        if (string.IsNullOrEmpty(pick.Path) || !System.IO.Directory.Exists(pick.Path)) return;

        Path = pick.Path;
        // Pre-fill the name only while it is still empty — never stomp a name the user typed,
        // even if they typed it before picking a folder.
        if (string.IsNullOrWhiteSpace(Name)) Name = FolderName(pick.Path);
        RunDetection(pick.Path);
        LoadBranches(pick.Path);
    }

    private void LoadBranches(string directory)
    {
        // Rows from the previous folder are dropped first, so two picks never merge their branch
        // lists.
        Branches.Clear();
        foreach (var choice in BranchPicker.Rows(_git.GetBranches(directory),
            Loc.Get("Branch_WorkingTree"), Loc.Get("Git_Current"), false))
            Branches.Add(choice);

        // HasBranches is computed from the collection rather than stored, so bindings only refresh
        // when this is raised by hand.
        OnPropertyChanged(nameof(HasBranches));
        // Select the first row explicitly so the chooser never opens on a blank button.
        SelectedBranch = Branches.FirstOrDefault();
    }

    private void RunDetection(string directory)
    {
        var report = _stacks.Analyze(directory);
        if (report.IsEmpty)
        {
            // Both are cleared so that saving after picking an unrecognised folder never carries
            // the previous folder's stack.
            _language = _framework = null;
            HasDetection = false;
            DetectedSummary = string.Empty;
            return;
        }

        _language = report.Language;
        // Only the first reported framework is kept. An empty list leaves it null, and the summary
        // then shows the language alone.
        _framework = report.Frameworks.FirstOrDefault();

        HasDetection = true;
        // Summarise with the framework when there is one — same look as the project list.
        DetectedSummary = _framework is { Length: > 0 }
            ? report.Language + " · " + _framework
            : report.Language;

        // The language colour, shown in the detection card so it reads as that language.
        DetectedBrush = LanguagePalette.BrushFor(report.Language);
        DetectedSoftBrush = LanguagePalette.SoftBrushFor(report.Language);
    }

    /// <summary>
    /// The name is trimmed here, while the path goes out exactly as picked or cloned. No selection
    /// yields a null branch name.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save() => CloseRequested?.Invoke(
        new ProjectDraft(Name.Trim(), Path, _language, _framework, SelectedBranch?.Name));

    /// <summary>
    /// Cancel has no CanExecute, so it stays available during a clone.
    /// </summary>
    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(null);

    /// <summary>Raised with the result: a draft on save, <see langword="null"/> on cancel.</summary>
    public event Action<ProjectDraft?>? CloseRequested;

    private static string FolderName(string path)
    {
        // The trailing separator is stripped because GetFileName returns empty for a path ending
        // in one. For example, "/home/me/app/" becomes "app".
        var trimmed = path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
        var name = System.IO.Path.GetFileName(trimmed);
        // A root such as "/" trims to empty, so an empty name can come back.
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }
}

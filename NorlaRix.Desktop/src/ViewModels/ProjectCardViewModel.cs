using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using NorlaRix.Core.Models;
using NorlaRix.Core.Stacks;
using NorlaRix.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorlaRix.Desktop.ViewModels;

public sealed partial class ProjectCardViewModel : ObservableObject
{
    private readonly Func<Project, Task> _open;
    private readonly Func<Project, Task> _remove;
    private readonly Action<Project>? _reveal;
    private readonly Action<Project>? _openTerminal;
    private readonly Action<Project>? _useProject;

    /// <summary>
    /// Every property that reads Stack is listed here, so replacing the report refreshes the whole
    /// card. A new Stack-derived property must be added to this list or the card will not update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(HasLanguage), nameof(LanguageName), nameof(FrameworkName),
        nameof(HasFramework), nameof(TechLabel),
        nameof(Frameworks), nameof(VisibleFrameworks),
        nameof(HiddenFrameworkCount), nameof(HasHiddenFrameworks),
        nameof(HiddenFrameworkLabel), nameof(HiddenFrameworkTip),
        nameof(AccentBrush), nameof(AccentSoftBrush),
        nameof(HasAnySurface), nameof(HasDesktopUi), nameof(HasWebUi),
        nameof(HasApiServer), nameof(HasApiClient), nameof(HasDatabase), nameof(HasCli))]
    private StackReport _stack;

    private const int MaxVisibleFrameworks = 6;

    /// <summary>True while the card may not be opened; a locked card's open command does nothing.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpenable))]
    private bool _isLocked;

    /// <summary>
    /// Only open and remove are required. Each optional callback left null disables its action, and
    /// a null stack becomes StackReport.Empty.
    /// </summary>
    public ProjectCardViewModel(Project project, Func<Project, Task> open, Func<Project, Task> remove,
        Action<Project>? reveal = null, Action<Project>? openTerminal = null, StackReport? stack = null,
        bool isLocked = false, Action<Project>? useProject = null, string? switchBlockedTip = null,
        string? domainName = null)
    {
        Note = domainName;
        Project = project;
        _open = open;
        _remove = remove;
        _reveal = reveal;
        _openTerminal = openTerminal;
        // Never null, so the derived properties can read Stack without a null check.
        _stack = stack ?? StackReport.Empty;
        _isLocked = isLocked;
        _useProject = useProject;
        SwitchBlockedTip = switchBlockedTip;
    }

    /// <summary>Underlying record (Name, Path, Id, counts, LastIndexedAt, language/framework snapshot).</summary>
    public Project Project { get; }

    /// <summary>The org/domain this workspace lives under. Null when none was given.</summary>
    public string? Note { get; }
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    public string Name => Project.Name;

    /// <summary>Full local path of the project — shown on the card as the source path.</summary>
    public string? Path => Project.Path;

    /// <summary>Compact single-line path — first and last segment with an ellipsis between when the path is deep.</summary>
    public string PathShort => ShortenPath(Project.Path);

    private static string ShortenPath(string? path)
    {
        // An empty or whitespace-only path yields an empty string, not an ellipsis.
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        // Backslashes are turned into slashes first so Windows paths split too. Empty entries are
        // dropped, so a leading "/" or a doubled separator adds no segment.
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length <= 2) return string.Join('/', parts);
        // For example, "C:\src\app\Web" gives "C:/…/Web", and "/home/a/b" gives "home/…/b".
        return $"{parts[0]}/…/{parts[^1]}";
    }

    /// <summary>Single upper-case letter shown in the card's monogram tile.</summary>
    public string Initials => string.IsNullOrEmpty(Project.Name) ? "?" : Project.Name[..1].ToUpperInvariant();

    /// <summary>Symbol count formatted with thousands separators (e.g. "1,234").</summary>
    public string SymbolsText => Project.SymbolCount.ToString("N0");

    /// <summary>File count formatted with thousands separators.</summary>
    public string FilesText => Project.FileCount.ToString("N0");

    /// <summary>Detected language — the stack report's when it has one, otherwise what the project recorded.</summary>
    private string? Language => string.IsNullOrEmpty(Stack.Language) ? Project.Language : Stack.Language;

    /// <summary>
    /// True when either the stack report or the project record supplies a language.
    /// </summary>
    public bool HasLanguage => !string.IsNullOrEmpty(Language);

    /// <summary>Bare language for the stack strip (e.g. "C#"); TechLabel keeps the framework suffix.</summary>
    public string? LanguageName => Language;

    /// <summary>Every framework the stack report lists.</summary>
    public IReadOnlyList<string> Frameworks => Stack.Frameworks;

    /// <summary>The frameworks actually drawn on the card. Past the cap the row shows a "+N" summary instead.</summary>
    public IReadOnlyList<string> VisibleFrameworks =>
        Stack.Frameworks.Count > MaxVisibleFrameworks + 1   // hide at least two, else "+1" costs more than the chip it hides
            ? Stack.Frameworks.Take(MaxVisibleFrameworks).ToList()
            : Stack.Frameworks;

    /// <summary>
    /// Derived from VisibleFrameworks, which truncates only when more than MaxVisibleFrameworks + 1
    /// exist. With 8 frameworks, 6 are shown and this is 2 ("+2"). With 7, all are shown and this
    /// is 0.
    /// </summary>
    public int HiddenFrameworkCount => Stack.Frameworks.Count - VisibleFrameworks.Count;
    public bool HasHiddenFrameworks => HiddenFrameworkCount > 0;
    public string HiddenFrameworkLabel => $"+{HiddenFrameworkCount}";

    /// <summary>Every framework past the ones drawn above — the "+N" chip's tooltip.</summary>
    public string HiddenFrameworkTip =>
        string.Join("  ·  ", Stack.Frameworks.Skip(VisibleFrameworks.Count));

    /// <summary>
    /// Falls back to the project's recorded framework only when the stack report lists none.
    /// </summary>
    public string? FrameworkName => Stack.Frameworks.FirstOrDefault() ?? Project.Framework;

    public bool HasFramework => Stack.Frameworks.Count > 0 || !string.IsNullOrEmpty(Project.Framework);

    /// <summary>"Language · framework" (or just the language when no framework was detected) — the line under the card title.</summary>
    public string TechLabel => Stack.Frameworks.Count > 0 ? $"{Language} · {Stack.Frameworks[0]}" : (Language ?? string.Empty);

    /// <summary>Language-specific accent for the card.</summary>
    public IBrush AccentBrush => LanguagePalette.BrushFor(Language);
    public IBrush AccentSoftBrush => LanguagePalette.SoftBrushFor(Language);

    /// <summary>What kinds of program this project is, as set flags (a project can be several at once).</summary>
    private ProjectSurface Surfaces => Stack.Surfaces;

    /// <summary>
    /// Surfaces is a flags value; None means no kind was detected, so the surface badges can be
    /// hidden.
    /// </summary>
    public bool HasAnySurface => Surfaces != ProjectSurface.None;

    public bool HasDesktopUi => Surfaces.HasFlag(ProjectSurface.DesktopUi);
    public bool HasWebUi => Surfaces.HasFlag(ProjectSurface.WebUi);
    public bool HasApiServer => Surfaces.HasFlag(ProjectSurface.ApiServer);
    public bool HasApiClient => Surfaces.HasFlag(ProjectSurface.ApiClient);
    public bool HasDatabase => Surfaces.HasFlag(ProjectSurface.Database);
    public bool HasCli => Surfaces.HasFlag(ProjectSurface.Cli);

    /// <summary>Local-time last-index label, or "Not indexed" when the project has never been indexed.</summary>
    public string LastIndexedLabel => Project.LastIndexedAt is { } dt ? dt.LocalDateTime.ToString("g") : Loc.Get("Common_NotIndexed");

    /// <summary>Compact local-time last-index label ("3 Jul · 14:05") for the card's metadata chip.</summary>
    public string LastIndexedShort => Project.LastIndexedAt is { } dt ? dt.LocalDateTime.ToString("d MMM · HH:mm") : Loc.Get("Common_NotIndexed");

    /// <summary>
    /// Reveal and terminal exist only when their callbacks were supplied. If a callback is absent,
    /// its command does nothing.
    /// </summary>
    public bool CanReveal => _reveal is not null;
    public bool CanOpenTerminal => _openTerminal is not null;

    /// <summary>
    /// Kept in step with IsLocked through the NotifyPropertyChangedFor on _isLocked.
    /// </summary>
    public bool IsOpenable => !IsLocked;
    public bool IsDemo => Project.IsDemo;

    /// <summary>
    /// The generated command has no CanExecute, so the lock is checked here. A locked card returns
    /// a completed task without calling the open callback.
    /// </summary>
    [RelayCommand]
    private Task Open() => IsLocked ? Task.CompletedTask : _open(Project);

    /// <summary>Tooltip for the blocked-switch card. Null for an ordinary locked card.</summary>
    public string? SwitchBlockedTip { get; }

    /// <summary>"Use this" button tooltip — the blocked-switch tip when set, otherwise the default text.</summary>
    public string UseThisTip => SwitchBlockedTip
                                ?? Loc.Get("Card_UseThisTip");

    /// <summary>No-op for the read-only demo card.</summary>
    [RelayCommand]
    private void UseThisProject()
    {
        // This guard covers command invocations that bypass the CanTakeSlot binding.
        if (!CanTakeSlot)
            return;
        _useProject?.Invoke(Project);
    }

    /// <summary>False for the read-only demo card (and as a guard inside its command, below) — stops the
    /// demo project being removed.</summary>
    public bool CanRemove => !IsDemo;

    /// <summary>False for the read-only demo card.</summary>
    public bool CanTakeSlot => !IsDemo;

    [RelayCommand]
    private Task Remove()
    {
        // The guard holds even if the button is invoked while hidden; the demo project never
        // reaches the remove callback.
        if (!CanRemove)
            return Task.CompletedTask;
        return _remove(Project);
    }
    [RelayCommand] private void Reveal() => _reveal?.Invoke(Project);

    [RelayCommand]
    private void OpenTerminal() => _openTerminal?.Invoke(Project);
}

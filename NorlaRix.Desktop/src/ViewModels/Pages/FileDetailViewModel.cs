using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Files;
using NorlaRix.Core.Git;
using NorlaRix.Desktop.Controls;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Explorer's right-hand side: the picked file seen through one of two lenses — Details (its
/// counts, what it depends on and what needs it, its history) or Code (its source, where
/// Command+click on a name goes to its definition).
/// </summary>
public sealed partial class FileDetailViewModel(IWorkspaceService workspace) : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(Metrics), nameof(DependsOn), nameof(NeededBy), nameof(History), nameof(HasHistory))]
    private FileDetails? _details;

    /// <summary>0 Details, 1 Code.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDetailsLens), nameof(IsCodeLens))]
    private int _lens;

    [ObservableProperty]
    private string? _code;

    /// <summary>The declarations a Command+clicked name could mean, when it is more than one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDefinitions))]
    private IReadOnlyList<SymbolRowViewModel> _definitions = [];

    public bool HasDefinitions => Definitions.Count > 0;

    public bool HasSelection => Details is not null;

    public bool IsDetailsLens => Lens == 0;

    public bool IsCodeLens => Lens == 1;

    public IReadOnlyList<MetricTileViewModel> Metrics => Details is not { } d ? [] :
    [
        new("fa-solid fa-align-left", d.Lines.ToString("N0"), Loc.Get("Files_Metric_Lines"), Color.Parse("#2563EB")),
        new("fa-solid fa-cube", d.Symbols.ToString("N0"), Loc.Get("Files_Metric_Symbols"), Color.Parse("#7C3AED")),
        new("fa-solid fa-shapes", d.Classes.ToString("N0"), Loc.Get("Files_Metric_Classes"), Color.Parse("#0891B2")),
        new("fa-solid fa-code", d.Functions.ToString("N0"), Loc.Get("Files_Metric_Functions"), Color.Parse("#16A34A")),
    ];

    public IReadOnlyList<FileLinkRow> DependsOn => Details?.Dependencies.Select(l => new FileLinkRow(l.File)).ToList() ?? [];

    public IReadOnlyList<FileLinkRow> NeededBy => Details?.Dependents.Select(l => new FileLinkRow(l.File)).ToList() ?? [];

    public IReadOnlyList<GitCommit> History => Details?.Git?.Recent ?? [];

    public bool HasHistory => History.Count > 0;

    /// <summary>A file (relative path) should be shown, at a line when one is given.</summary>
    public event Action<string, int?>? RevealRequested;

    /// <summary>The shown file should be drawn on the relationship diagram.</summary>
    public event Action<string>? MapRequested;

    public void Show(FileDetails? details)
    {
        Details = details;
        Definitions = [];
        Code = null;
        if (IsCodeLens) LoadCode();
    }

    partial void OnLensChanged(int value)
    {
        if (value == 1 && Code is null) LoadCode();
    }

    private void LoadCode() =>
        Code = Details is { } d && File.Exists(d.AbsolutePath) ? File.ReadAllText(d.AbsolutePath) : null;

    [RelayCommand]
    private void SetLens(string? index)
    {
        if (int.TryParse(index, out var lens)) Lens = lens;
    }

    [RelayCommand]
    private void ToggleMap()
    {
        if (Details is { } d) MapRequested?.Invoke(d.RelativePath);
    }

    /// <summary>Goes to the one declaration of a name, or lists them when several share it.</summary>
    [RelayCommand]
    private void GoToDefinition(CodeWord? word)
    {
        if (word is null || workspace.CurrentSourcePath is not { } root) return;
        var found = workspace.FindDefinitions(word.Word);
        if (found.Count == 1) ChooseDefinition(new SymbolRowViewModel(found[0], root));
        else Definitions = found.Select(s => new SymbolRowViewModel(s, root)).ToList();
    }

    [RelayCommand]
    private void ChooseDefinition(SymbolRowViewModel? row)
    {
        if (row is null || workspace.CurrentSourcePath is not { } root) return;
        Definitions = [];
        RevealRequested?.Invoke(Path.GetRelativePath(root, row.Symbol.FilePath).Replace('\\', '/'), row.Symbol.StartLine);
    }
}

/// <summary>A file the picked one depends on or is needed by, as a link that reveals it.</summary>
public sealed class FileLinkRow(string relativePath)
{
    public string RelativePath { get; } = relativePath.Replace('\\', '/');
    public string Name => Path.GetFileName(RelativePath);
    public string Extension => Path.GetExtension(RelativePath).TrimStart('.');
    public string Directory => Path.GetDirectoryName(RelativePath)?.Replace('\\', '/') ?? string.Empty;
    public bool HasDirectory => Directory.Length > 0;
    public string Icon => FileIconCatalog.For(Name).Icon;
    public IBrush IconBrush => new SolidColorBrush(FileIconCatalog.For(Name).Color);
}

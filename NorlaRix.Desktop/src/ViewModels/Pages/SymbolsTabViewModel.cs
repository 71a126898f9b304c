/*
 * Runs a symbol search each time the query changes and fills Results. Choosing a row clears the
 * previous details, resolves where the symbol is declared and lists the places that reference it.
 * LoadAsync simply reruns the search for the current query, and Clear empties every list and flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Navigation;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Symbols tab: a search over the project's symbols by name or full name, the chosen symbol's
/// definition and the places that reference it.
/// </summary>
public sealed partial class SymbolsTabViewModel(IWorkspaceService workspace) : ExplorerTabViewModel(workspace)
{
    public ObservableCollection<SymbolRowViewModel> Results { get; } = new();

    public ObservableCollection<ReferenceRowViewModel> References { get; } = new();

    [ObservableProperty]
    private string _query = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private SymbolRowViewModel? _selected;

    /// <summary>Where the chosen symbol is declared ("path:line"); empty until one is chosen.</summary>
    [ObservableProperty]
    private string _definition = string.Empty;

    /// <summary>True after a search that matched nothing.</summary>
    [ObservableProperty]
    private bool _showNoResults;

    public bool HasSelection => Selected is not null;

    /// <summary>
    /// Displayed paths are relative to the source path, falling back to the repository path and
    /// then to an empty root.
    /// </summary>
    private string Root => Workspace.CurrentSourcePath ?? Workspace.CurrentRepositoryPath ?? string.Empty;

    protected override Task LoadAsync() => SearchAsync();

    protected override void Clear()
    {
        Results.Clear();
        References.Clear();
        Selected = null;
        Definition = string.Empty;
        ShowNoResults = false;
    }

    /// <summary>
    /// Each change starts a search without waiting for it.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = SearchAsync();

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Without a repository the search returns at once and leaves the current results
        // untouched.
        if (!Workspace.HasRepository) return;
        var query = Query.Trim();
        // An empty or blank query skips the workspace call and clears Results, and ShowNoResults
        // stays false for it.
        var found = query.Length == 0 ? [] : await Task.Run(() => Workspace.SearchSymbols(query));
        Results.Clear();
        foreach (var symbol in found) Results.Add(new SymbolRowViewModel(symbol, Root));
        ShowNoResults = query.Length > 0 && Results.Count == 0;
    }

    partial void OnSelectedChanged(SymbolRowViewModel? value)
    {
        References.Clear();
        Definition = string.Empty;
        if (value is null) return;
        var symbol = value.Symbol;
        // The definition is resolved from the symbol's name, file and start line, and only the
        // first target is used.
        var target = Workspace.ResolveDefinition(new DefinitionQuery(symbol.Name, symbol.FilePath, symbol.StartLine)).Targets.FirstOrDefault();
        // With no target, the symbol's own file and start line are shown instead, in the same
        // "path:line" form.
        Definition = target is null
            ? $"{Display.RelativePath(symbol.FilePath, Root)}:{symbol.StartLine}"
            : $"{Display.RelativePath(target.FilePath, Root)}:{target.StartLine}";
        // Unlike the search, resolving and finding references run on the calling thread.
        foreach (var reference in Workspace.FindReferences(symbol.Name)) References.Add(new ReferenceRowViewModel(reference, Root));
    }
}

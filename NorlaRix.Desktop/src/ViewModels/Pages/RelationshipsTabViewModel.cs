using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Stacks.Containers;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Relationships tab: the project's architecture on the diagram, or the neighbourhood of one
/// focused symbol or file, with the node panel beside it.
/// </summary>
public sealed partial class RelationshipsTabViewModel : ExplorerTabViewModel
{
    public RelationshipsTabViewModel(IWorkspaceService workspace, NodePanelViewModel nodePanel) : base(workspace)
    {
        NodePanel = nodePanel;
        NodePanel.FocusRequested += id => _ = FocusNodeAsync(id);
    }

    public NodePanelViewModel NodePanel { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private RelationshipGraph? _graph;

    /// <summary>What the diagram shows: the whole project or the focused node's name.</summary>
    [ObservableProperty]
    private string _focusTitle = Loc.Get("Relationships_WholeProject");

    [ObservableProperty]
    private bool _isFocused;

    /// <summary>There is nothing connected to draw.</summary>
    public bool ShowEmpty => Graph is { IsEmpty: true };

    /// <summary>The project's flow over the drawn graph, which the live bridge serves.</summary>
    public ProjectFlow? Flow { get; private set; }

    /// <summary>The project's apps, which the flow is split by.</summary>
    public ContainerSet? Apps { get; private set; }

    protected override async Task LoadAsync()
    {
        var (graph, apps, flow) = await Task.Run(() =>
        {
            var drawn = Workspace.GetProjectGraph(ProjectGraphScope.Auto);
            var set = Workspace.GetContainers().Set;
            return (drawn, set, ProjectFlow.From(drawn, set, Workspace.GetStack()));
        });
        (Flow, Apps) = (flow, apps);
        Show(graph, null);
    }

    protected override void Clear()
    {
        (Flow, Apps) = (null, null);
        Graph = null;
        IsFocused = false;
        FocusTitle = Loc.Get("Relationships_WholeProject");
        NodePanel.Show(null);
    }

    [RelayCommand]
    private async Task ShowWholeProject()
    {
        Reset();
        await EnsureLoadedAsync();
    }

    /// <summary>Shows one node of the diagram in the panel.</summary>
    public void SelectNode(string id) => NodePanel.Show(Graph?.Nodes.FirstOrDefault(n => n.Id == id));

    /// <summary>
    /// Narrows the diagram to one node: its symbol's neighbourhood, else its file's, else (a
    /// boundary such as the database) the node with what it is linked to on the diagram.
    /// </summary>
    public async Task FocusNodeAsync(string id)
    {
        if (Graph?.Nodes.FirstOrDefault(n => n.Id == id) is not { } node) return;
        if (NodePanel.SymbolOf(node) is { } symbol) await FocusSymbolAsync(symbol);
        else if (node.File is { Length: > 0 } file) await FocusFileAsync(file);
        else
        {
            var edges = Graph.Edges.Where(e => e.SourceId == id || e.TargetId == id).ToList();
            var linked = edges.SelectMany(e => (string[])[e.SourceId, e.TargetId]).Append(id).ToHashSet();
            Show(Graph with { Focus = node, Nodes = Graph.Nodes.Where(n => linked.Contains(n.Id)).ToList(), Edges = edges, WholeProject = false, TotalNodes = 0 }, node.Name);
        }
    }

    /// <summary>Draws what one symbol uses and what uses it.</summary>
    public async Task FocusSymbolAsync(CodeSymbol symbol)
    {
        await EnsureLoadedAsync();
        Show(await Task.Run(() => Workspace.GetRelationships(symbol)), symbol.Name);
    }

    /// <summary>Draws what one file (relative or absolute) depends on and what needs it.</summary>
    public async Task FocusFileAsync(string file)
    {
        await EnsureLoadedAsync();
        var path = Path.Combine(Workspace.CurrentSourcePath ?? string.Empty, file);
        Show(await Task.Run(() => Workspace.GetFileRelationships(path)), Path.GetFileName(file));
    }

    private void Show(RelationshipGraph graph, string? focus)
    {
        Graph = graph;
        IsFocused = focus is not null;
        FocusTitle = focus ?? Loc.Get("Relationships_WholeProject");
        NodePanel.Show(focus is null ? null : graph.Focus);
    }
}

/// <summary>
/// The panel beside the diagram: the chosen node's details (kind, location, counts, its files, who
/// calls it and what it calls, its facts) and its code.
/// </summary>
public sealed partial class NodePanelViewModel(IWorkspaceService workspace) : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNode))]
    private NodeDetailsViewModel? _details;

    [ObservableProperty]
    private RelNode? _node;

    [ObservableProperty]
    private string? _code;

    public bool HasNode => Details is not null;

    /// <summary>The diagram should narrow to this node id.</summary>
    public event Action<string>? FocusRequested;

    /// <summary>A file (relative path) should be shown on the Files tab.</summary>
    public event Action<string>? FileRequested;

    public void Show(RelNode? node)
    {
        Node = node;
        Code = null;
        if (node is null || workspace.CurrentSourcePath is not { } root)
        {
            Details = null;
            return;
        }
        var symbol = SymbolOf(node);
        var file = (symbol?.FilePath ?? node.File) is { Length: > 0 } path && File.Exists(Path.Combine(root, path))
            ? workspace.GetFileDetails(Path.Combine(root, path))
            : null;
        var style = Controls.NodePalette.Style(NodeStyleCatalog.StyleKind(node));
        Details = symbol is null && file is null
            ? NodeDetailsViewModel.ForBoundary(node)
            : new NodeDetailsViewModel(node.Name, NodeLabel.For(node), style, symbol, symbol is null ? null : workspace.GetUsage(symbol), file, root,
                node.AssociatedFiles.Select(f => Path.Combine(root, f)).Where(File.Exists).Select(workspace.GetFileDetails).ToList());
        if (file is not null)
        {
            var lines = File.ReadAllLines(file.AbsolutePath);
            Code = symbol is null
                ? string.Join('\n', lines)
                : string.Join('\n', lines.Skip(symbol.StartLine - 1).Take(Math.Max(1, symbol.EndLine - symbol.StartLine + 1)));
        }
    }

    /// <summary>The indexed symbol a node stands for, when it stands for one.</summary>
    public CodeSymbol? SymbolOf(RelNode node) =>
        node.IsExternal ? null : workspace.FindDefinitions(node.Name).FirstOrDefault(s => s.FullName == node.Id);

    [RelayCommand]
    private void Focus()
    {
        if (Node is { } node) FocusRequested?.Invoke(node.Id);
    }

    /// <summary>A composition row leads to the node it counts.</summary>
    [RelayCommand]
    private void DrillFlow(string? id)
    {
        if (id is { Length: > 0 }) FocusRequested?.Invoke(id);
    }

    [RelayCommand]
    private void OpenFactFile(string? file)
    {
        if (file is { Length: > 0 } && workspace.CurrentSourcePath is { } root)
            FileRequested?.Invoke(Path.GetRelativePath(root, Path.Combine(root, file)));
    }
}

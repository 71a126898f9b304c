/*
 * Turns the workspace's dead-code report into display rows and keeps the picked row's file details
 * beside them. LoadAsync runs the analysis on a worker thread, wraps each finding in a
 * DeadCodeRowViewModel with paths relative to the source root, and hands the list to
 * DeadCodeReportViewModel, which raises DataRefreshed. DeadCodeRows only forwards DeadCode.Files,
 * so LoadAsync and Clear raise its change themselves. Picking a row loads its file's details only
 * while that file still exists on disk.
 */
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using NorlaRix.Core.Abstractions;
using NorlaRix.Core.DeadCode;
using NorlaRix.Desktop.Localization;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// The Improve tab's Dead code view: the callables nothing calls, graded by confidence, and the
/// chosen one's reason, declaration and file.
/// </summary>
public sealed partial class DeadCodeTabViewModel(IWorkspaceService workspace) : ExplorerTabViewModel(workspace)
{
    public DeadCodeReportViewModel DeadCode { get; } = new();

    public IReadOnlyList<DeadCodeRowViewModel> DeadCodeRows => DeadCode.Files;

    [ObservableProperty]
    private DeadCodeRowViewModel? _selectedDeadCodeRow;

    /// <summary>The chosen finding's file, with its counts and history.</summary>
    [ObservableProperty]
    private PivotFileViewModel? _deadCodeFile;

    [ObservableProperty]
    private string _deadCodeStatus = string.Empty;

    protected override async Task LoadAsync()
    {
        // The analysis runs on a worker thread; ExplorerTabViewModel keeps IsLoading set until
        // this method returns.
        var report = await Task.Run(Workspace.FindDeadCode);
        // With no source path, an empty root is passed on to every row's relative-path display.
        var root = Workspace.CurrentSourcePath ?? string.Empty;
        DeadCode.Show(report.Findings.Select(f => new DeadCodeRowViewModel(f, root)).ToList());
        DeadCodeStatus = Loc.Format("DeadCode_ScopeNote", report.AnalyzedCallableCount, report.ExcludedFileCount);
        // DeadCodeRows has no backing field, so a binding would keep the old list without this
        // explicit notification.
        OnPropertyChanged(nameof(DeadCodeRows));
    }

    protected override void Clear()
    {
        DeadCode.Show([]);
        // Clearing the selection also runs OnSelectedDeadCodeRowChanged, which sets DeadCodeFile
        // back to null.
        SelectedDeadCodeRow = null;
        DeadCodeStatus = string.Empty;
        OnPropertyChanged(nameof(DeadCodeRows));
    }

    /// <summary>
    /// A file deleted since the analysis, or no selection, gives null instead of asking the
    /// workspace for details of a missing path.
    /// </summary>
    partial void OnSelectedDeadCodeRowChanged(DeadCodeRowViewModel? value) =>
        DeadCodeFile = value is not null && File.Exists(value.Symbol.FilePath)
            ? new PivotFileViewModel(Workspace.GetFileDetails(value.Symbol.FilePath))
            : null;
}

/// <summary>The findings the Dead code view lists; it tells the view when they change.</summary>
public sealed class DeadCodeReportViewModel
{
    public IReadOnlyList<DeadCodeRowViewModel> Files { get; private set; } = [];

    public event Action? DataRefreshed;

    public void Show(IReadOnlyList<DeadCodeRowViewModel> rows)
    {
        Files = rows;
        // Raised after Files is replaced, so handlers read the new list; Clear raises it too, with
        // an empty list.
        DataRefreshed?.Invoke();
    }
}

/// <summary>One dormant callable: its confidence, reason, declaration and a preview of its body.</summary>
public sealed class DeadCodeRowViewModel
{
    public DeadCodeRowViewModel(DeadCodeFinding finding, string root)
    {
        var symbol = finding.Symbol;
        Symbol = symbol;
        Name = symbol.Name;
        DisplayName = symbol.Name;
        Reason = finding.Reason;
        // The enum name upper-cased, e.g. High becomes "HIGH".
        Severity = finding.Confidence.ToString().ToUpperInvariant();
        SeverityLabel = Severity;
        // Any confidence other than High or Medium falls back to the third colour.
        var color = Color.Parse(finding.Confidence switch
        {
            DeadCodeConfidence.High => "#EF4444",
            DeadCodeConfidence.Medium => "#F59E0B",
            _ => "#94A3B8",
        });
        SeverityBrush = new ImmutableSolidColorBrush(color);
        // The same hue at alpha 0x22 (34 of 255, about 13% opacity) tints the badge background.
        SeverityBackground = new ImmutableSolidColorBrush(Color.FromArgb(0x22, color.R, color.G, color.B));
        KindLabel = symbol.Kind.ToString().ToLowerInvariant();
        // The file's path relative to the root, a colon, then the declaration's start line.
        Location = $"{Display.RelativePath(symbol.FilePath, root)}:{symbol.StartLine}";
        DisplayPath = Location;
        Signature = symbol.Signature ?? string.Empty;
        // True only for CallsResolveElsewhere evidence; every other kind of evidence gives false.
        IsResolved = finding.Evidence == DeadCodeEvidence.CallsResolveElsewhere;
        // The preview holds only the signature, so it is empty when the symbol has none.
        CodeBodyPreview = Signature;
    }

    public NorlaRix.Core.Models.CodeSymbol Symbol { get; }
    public string Name { get; }
    public string DisplayName { get; }
    public string DisplayPath { get; }
    public string Location { get; }
    public string Reason { get; }
    public string Severity { get; }
    public string SeverityLabel { get; }
    public IBrush SeverityBrush { get; }
    public IBrush SeverityBackground { get; }
    public IBrush SeverityForegroundBrush => Brushes.White;
    public string KindLabel { get; }
    public bool HasKind => KindLabel.Length > 0;
    /// <summary>
    /// The kind chip reuses the severity colours swapped: the soft tint behind, the full colour as
    /// text.
    /// </summary>
    public IBrush KindBrush => SeverityBackground;
    public IBrush KindForegroundBrush => SeverityBrush;
    public string Signature { get; }
    public bool HasSignature => Signature.Length > 0;
    public string CodeBodyPreview { get; }

    /// <summary>The name is called, but every call resolves to another declaration.</summary>
    public bool IsResolved { get; }
}

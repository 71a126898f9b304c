using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorlaRix.Core.Git;
using NorlaRix.Core.GitDiff;
using NorlaRix.Core.Relationships;
using NorlaRix.Desktop.Controls;
using NorlaRix.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorlaRix.Desktop.ViewModels.Pages;

/// <summary>
/// A single diff change as a list row: an icon plus two lines (name, detail).
/// </summary>
public sealed partial class GitChangeRow : ObservableObject
{
    public GitChangeRow(CodeChange change)
    {
        Change = change;
    }

    public CodeChange Change { get; }

    public string Title => Change.Title;

    public string Detail => Change.Detail;

    /// <summary>
    /// The generated IsSelected property raises change notification, which is why the class is
    /// partial.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public string Icon => Change.Kind switch
    {
        ChangeKind.FileAdded => "fa-solid fa-file-circle-plus",
        ChangeKind.FileDeleted => "fa-solid fa-file-circle-minus",
        ChangeKind.FileModified => "fa-solid fa-file-pen",
        ChangeKind.FunctionAdded => "fa-solid fa-square-plus",
        ChangeKind.FunctionDeleted => "fa-solid fa-square-minus",
        ChangeKind.FunctionModified => "fa-solid fa-pen-to-square",
        ChangeKind.ConnectionAdded => "fa-solid fa-link",
        ChangeKind.ConnectionRemoved => "fa-solid fa-link-slash",
        _ => "fa-solid fa-code-commit"
    };

    /// <summary>
    /// Every kind not listed above, not only ConnectionRemoved, falls into this arm and gets its
    /// label.
    /// </summary>
    public string KindLabel => Change.Kind switch
    {
        ChangeKind.FileAdded => Loc.Get("Git_Kind_FileAdded"),
        ChangeKind.FileDeleted => Loc.Get("Git_Kind_FileDeleted"),
        ChangeKind.FileModified => Loc.Get("Git_Kind_FileModified"),
        ChangeKind.FunctionAdded => Loc.Get("Git_Kind_FunctionAdded"),
        ChangeKind.FunctionDeleted => Loc.Get("Git_Kind_FunctionDeleted"),
        ChangeKind.FunctionModified => Loc.Get("Git_Kind_FunctionModified"),
        ChangeKind.ConnectionAdded => Loc.Get("Git_Kind_ConnectionAdded"),
        _ => Loc.Get("Git_Kind_ConnectionRemoved")
    };

    public IBrush StatusBrush => GitChangeColors.Brush(Change.Status);

    public IBrush StatusSoftBrush => GitChangeColors.SoftBrush(Change.Status);
}

/// <summary>What the merge-tree scan of a branch pair found: not scanned (or not scannable), clean, or conflicts.</summary>
public enum ConflictScanStatus
{
    Unknown,
    Clean,
    Conflict,
}

/// <summary>
/// One branch ↔ incoming branch row, with its rollup conflict status.
/// </summary>
public sealed class BranchConflictRow
{
    public BranchConflictRow(
        string baseName,
        string? baseTip,
        string incomingName,
        string? incomingTip,
        ConflictScanStatus status,
        int conflictCount)
    {
        BaseName = baseName;
        BaseTip = baseTip;
        IncomingName = incomingName;
        IncomingTip = incomingTip;
        Status = status;
        ConflictCount = conflictCount;
    }

    public string BaseName { get; }
    public string? BaseTip { get; }
    public string IncomingName { get; }
    public string? IncomingTip { get; }
    public ConflictScanStatus Status { get; }
    public int ConflictCount { get; }

    /// <summary>True when this pair carries conflicts (red indicator).</summary>
    public bool HasConflict => Status == ConflictScanStatus.Conflict;

    /// <summary>
    /// ConflictCount appears in the text only for the Conflict status.
    /// </summary>
    public string StatusText => Status switch
    {
        ConflictScanStatus.Clean => Loc.Get("Git_ConflictClean"),
        ConflictScanStatus.Conflict => Loc.Format("Git_ConflictFilesN", ConflictCount),
        _ => Loc.Get("Git_ConflictUnknown")
    };

    /// <summary>
    /// Frozen accents (never <c>DynamicResource</c>).
    /// </summary>
    private static readonly IBrush CleanBrush = new SolidColorBrush(Color.Parse("#16A34A"));
    private static readonly IBrush ConflictBrush = new SolidColorBrush(Color.Parse("#DC2626"));
    private static readonly IBrush UnknownBrush = new SolidColorBrush(Color.Parse("#90A4AE"));

    public IBrush StatusBrush => Status switch
    {
        ConflictScanStatus.Clean => CleanBrush,
        ConflictScanStatus.Conflict => ConflictBrush,
        _ => UnknownBrush
    };

    public IBrush StatusSoftBrush
    {
        get
        {
            // The cast holds because StatusBrush only ever returns one of the three
            // SolidColorBrush fields above. Alpha 36 of 255 is about 14 %, and a new brush is
            // built on every read.
            var color = ((SolidColorBrush)StatusBrush).Color;
            return new SolidColorBrush(Color.FromArgb(36, color.R, color.G, color.B));
        }
    }

    public string Icon => Status switch
    {
        ConflictScanStatus.Clean => "fa-solid fa-circle-check",
        ConflictScanStatus.Conflict => "fa-solid fa-triangle-exclamation",
        _ => "fa-solid fa-circle-question"
    };
}

/// <summary>
/// One actual conflict (a file whose two sides overlap), as the
/// conflicts list row: icon + file name + folder.
/// </summary>
public sealed class GitConflictRow
{
    public GitConflictRow(GitConflict conflict)
    {
        Conflict = conflict;
    }

    public GitConflict Conflict { get; }

    public string FilePath => Conflict.FilePath;
    public string Name => Path.GetFileName(Conflict.FilePath);
    /// <summary>
    /// A root path gives null, which becomes an empty folder. Backslashes become forward slashes so
    /// folders look the same on every platform.
    /// </summary>
    public string Folder => Path.GetDirectoryName(Conflict.FilePath)?.Replace('\\', '/') ?? string.Empty;
}

/// <summary>
/// One line of the unified diff view: a whole-line green/red background, a
/// colored marker cell and the original content. Empty lines get a
/// space so the row keeps its height.
/// </summary>
public sealed class DiffLineRowViewModel
{
    /// <summary>
    /// These use the same hues as the Clean and Conflict accents, at the same alpha of 36 as the
    /// soft status tint.
    /// </summary>
    private static readonly IBrush AddedBg = new SolidColorBrush(Color.FromArgb(36, 0x16, 0xA3, 0x4A));
    private static readonly IBrush RemovedBg = new SolidColorBrush(Color.FromArgb(36, 0xDC, 0x26, 0x26));
    private static readonly IBrush AddedFg = new SolidColorBrush(Color.Parse("#16A34A"));
    private static readonly IBrush RemovedFg = new SolidColorBrush(Color.Parse("#DC2626"));

    public DiffLineRowViewModel(DiffLine line)
    {
        Text = line.Text.Length == 0 ? " " : line.Text;
        Marker = line.Kind switch
        {
            DiffLineKind.Added => "+",
            DiffLineKind.Removed => "−",
            _ => ""
        };
        Background = line.Kind switch
        {
            DiffLineKind.Added => AddedBg,
            DiffLineKind.Removed => RemovedBg,
            _ => Brushes.Transparent
        };
        MarkerBrush = line.Kind switch
        {
            DiffLineKind.Added => AddedFg,
            DiffLineKind.Removed => RemovedFg,
            _ => Brushes.Transparent
        };
        // A removed line exists only in the old file, so it shows its old number. Added and
        // context lines show their new number. A null number leaves the gutter empty.
        var gutterNumber = line.Kind == DiffLineKind.Removed ? line.OldLine : line.NewLine;
        Gutter = gutterNumber?.ToString() ?? string.Empty;
    }

    public string Text { get; }

    public string Marker { get; }

    /// <summary>The original line number on the line's side (old for a removed line).</summary>
    public string Gutter { get; }

    public IBrush Background { get; }

    public IBrush MarkerBrush { get; }

    /// <summary>True for a context (surrounding) line – no marker, neutral color.</summary>
    public bool IsContext => Marker.Length == 0;
}

/// <summary>
/// One chip of the Git page's summary strip: a formatted count, an icon,
/// a label and an accent brush.
/// </summary>
public sealed record GitSummaryChipRow(
    string Count,
    string Icon,
    string Label,
    IBrush Accent)
{
    /// <summary>Tile accent keyed by the node kind's palette strip color.</summary>
    public static GitSummaryChipRow Create(int count, string icon, string label, string paletteKind)
    {
        // Only the strip colour of the palette pair is used. Color.Parse throws if that string is
        // not a valid colour.
        var (_, strip) = NodePalette.Hex(paletteKind);
        return new GitSummaryChipRow(
            count.ToString("N0", CultureInfo.InvariantCulture),
            icon,
            label,
            new ImmutableSolidColorBrush(Color.Parse(strip)));
    }
}

/// <summary>
/// Change-status colors shared by the Git page. Frozen accents (never
/// <c>DynamicResource</c>).
/// </summary>
public static class GitChangeColors
{
    /// <summary>
    /// A new brush is built on every call, so each read of StatusBrush or StatusSoftBrush on a row
    /// allocates one.
    /// </summary>
    public static IBrush Brush(ChangeStatus status) => new SolidColorBrush(Color(status));

    /// <summary>Status tint at pill strength (~15 %) (for badge backgrounds).</summary>
    public static IBrush SoftBrush(ChangeStatus status)
    {
        var color = Color(status);
        // Alpha 38 of 255 is about 15 %. A status colour of #DC2626 therefore becomes #26DC2626.
        return new SolidColorBrush(Avalonia.Media.Color.FromArgb(38, color.R, color.G, color.B));
    }

    /// <summary>
    /// Inside this class the name Color means this method, so the Avalonia colour type has to be
    /// written out in full as Avalonia.Media.Color.
    /// </summary>
    public static Color Color(ChangeStatus status) => status switch
    {
        ChangeStatus.Added => Avalonia.Media.Color.Parse("#16A34A"),
        ChangeStatus.Removed => Avalonia.Media.Color.Parse("#DC2626"),
        ChangeStatus.Modified => Avalonia.Media.Color.Parse("#D97706"),
        _ => Avalonia.Media.Color.Parse("#90A4AE")
    };
}

using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorlaRix.Core.Advice;
using NorlaRix.Core.CallGraph;
using NorlaRix.Core.Models;
using NorlaRix.Desktop.Controls;

namespace NorlaRix.Desktop.ViewModels;

/// <summary>
/// One central code pivot in the Overview worklist, projected into display
/// terms with its badge colors already resolved.
/// </summary>
public sealed class PivotRowViewModel
{
    public PivotRowViewModel(CodePivot p, int rank, string repoRoot)
    {
        (KindText, KindBrush, KindSoft) = PivotVisuals.Kind(p.Kind);
        // An unrecognised kind comes back with empty text, which hides the kind badge.
        HasKind = KindText.Length > 0;

        var role = PivotVisuals.Role(p.Role);
        HasRole = role.HasValue;
        RoleText = role?.Text ?? string.Empty;
        // Transparent brushes stand in when there is no role, so bindings always receive a brush
        // even while the badge is hidden.
        RoleBrush = role?.Brush ?? Brushes.Transparent;
        RoleSoft = role?.Soft ?? Brushes.Transparent;

        // The row accent follows the kind colour, including the grey fallback for an unrecognised
        // kind.
        Accent = KindBrush;
        Pivot = p;
        Rank = rank;
        Name = p.Name;
        FullName = p.FullName;
        FilePath = p.FilePath;
        Line = p.Line;
        FanIn = p.FanIn;
        FanOut = p.FanOut;
        // Counts are preformatted with group separators, so 12345 displays as "12,345".
        FanInText = p.FanIn.ToString("N0");
        FanOutText = p.FanOut.ToString("N0");
        // The location is empty without a file path, and the ":line" suffix is added only for a
        // positive line, so line 0 shows just the relative path.
        Location = p.FilePath is null
            ? string.Empty
            : Display.RelativePath(p.FilePath, repoRoot)
                + (p.Line > 0 ? ":" + p.Line : string.Empty);
    }

    public CodePivot Pivot { get; }
    public int Rank { get; }
    public string Name { get; }
    public string FullName { get; }
    public string? FilePath { get; }
    public int Line { get; }
    public int FanIn { get; }
    public int FanOut { get; }
    public string FanInText { get; }
    public string FanOutText { get; }
    public string Location { get; }
    public string KindText { get; }
    public bool HasKind { get; }
    public IBrush KindBrush { get; }
    public IBrush KindSoft { get; }
    public IBrush Accent { get; }
    public string RoleText { get; }
    public bool HasRole { get; }
    public IBrush RoleBrush { get; }
    public IBrush RoleSoft { get; }
}

/// <summary>
/// The badge palette for the Overview worklist - one source of truth for a
/// pivot's kind, a symbol's role, and an advice item's priority and category.
/// </summary>
internal static class PivotVisuals
{
    /// <summary>A pivot row for no recognized kind shows no kind badge at all.</summary>
    public static (string Text, IBrush Brush, IBrush Soft) Kind(PivotKind kind)
    {
        (string text, string hex) = kind switch
        {
            PivotKind.Both          => ("PIVOT", "#8B5CF6"),
            PivotKind.Hub           => ("HUB", "#3B82F6"),
            PivotKind.Orchestrator  => ("HEAVY", "#F59E0B"),
            _                       => (string.Empty, "#94A3B8"),
        };

        Color color = Color.Parse(hex);
        // The soft brush is the same hue at alpha 0x22 (34 of 255, about 13% opacity), used as a
        // badge background wash.
        return (text, new ImmutableSolidColorBrush(color), Wash(color, 0x22));
    }

    /// <summary>A symbol with no recognized role shows no role badge at all.</summary>
    public static (string Text, IBrush Brush, IBrush Soft)? Role(SymbolRole role)
    {
        // None returns null rather than an empty tuple so callers can test HasValue to hide the
        // badge.
        if (role == SymbolRole.Plain)
            return null;

        var style = NodePalette.Style(role);
        // The role badge reuses the node palette's border brush so a role reads the same colour
        // here as on graph nodes; its label is the enum name upper-cased.
        return (role.ToString().ToUpperInvariant(), style.Border, Wash(ToColor(style.Border), 0x24));
    }

    public static (string Text, IBrush Brush, IBrush Soft) Priority(AdvicePriority priority)
    {
        (string text, string hex) = priority switch
        {
            AdvicePriority.High => ("HIGH", "#EF4444"),
            AdvicePriority.Medium => ("MEDIUM", "#F59E0B"),
            _ => ("LOW", "#94A3B8"),
        };

        Color color = Color.Parse(hex);
        return (text, new ImmutableSolidColorBrush(color), Wash(color, 0x22));
    }

    /// <summary>
    /// Recommendation-category tint - the left border and the bar fill on one
    /// diagnostic. Keyed on the Core category, not on a label's text, so a
    /// renamed label cannot silently fall through to grey.
    /// </summary>
    public static (IBrush Brush, IBrush Soft) Category(AdviceCategory? category)
    {
        // A null category falls to the slate default, the same as any category not listed.
        string hex = category switch
        {
            AdviceCategory.Architecture => "#F43F5E",
            AdviceCategory.Maintainability => "#10B981",
            AdviceCategory.Testing => "#6366F1",
            AdviceCategory.Security => "#8B5CF6",
            AdviceCategory.Foundations => "#0EA5E9",
            _ => "#64748B",
        };

        Color color = Color.Parse(hex);
        // Category washes use alpha 0x24, slightly stronger than the 0x22 of kind and priority
        // badges.
        return (new ImmutableSolidColorBrush(color), Wash(color, 0x24));
    }

    private static IBrush Wash(Color color, byte alpha) =>
        new ImmutableSolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));

    /// <summary>
    /// A non-solid brush has no single colour, so its wash is derived from gray instead.
    /// </summary>
    private static Color ToColor(IBrush brush) =>
        brush is ISolidColorBrush solid ? solid.Color : Colors.Gray;
}

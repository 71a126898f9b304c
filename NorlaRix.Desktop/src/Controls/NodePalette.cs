using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorlaRix.Core.Models;
using NorlaRix.Core.Relationships;
using NorlaRix.Core.Semantic;

namespace NorlaRix.Desktop.Controls;

/// <summary>
/// The desktop's brushes over Core's <see cref="NodeStyleCatalog"/> and <see cref="FeaturePalette"/>,
/// so a kind, a role or a feature is drawn in the same colours and glyph on every page.
/// </summary>
public static class NodePalette
{
    /// <summary>A kind's fill, border, a soft wash of the border, and its Font Awesome glyph.</summary>
    public sealed record KindStyle(IBrush Fill, IBrush Border, IBrush Soft, string Glyph);

    public static KindStyle Style(string kind)
    {
        var style = NodeStyleCatalog.For(kind);
        return Make(style.Fill, style.Border, style.Glyph);
    }

    public static KindStyle Style(SymbolRole role) => Style(NodeStyleCatalog.KindOf(role));

    public static (string Fill, string Border) Hex(string kind) => NodeStyleCatalog.Hex(kind);

    public static string Glyph(string kind) => NodeStyleCatalog.Glyph(kind);

    /// <summary>The feature at <paramref name="ordinal"/> on the feature colour wheel.</summary>
    public static KindStyle Feature(int ordinal)
    {
        var (light, dark) = FeaturePalette.At(ordinal);
        return Make(light, dark, NodeStyleCatalog.Glyph("flow:feature"));
    }

    /// <summary>The neutral Shared bucket, which no feature takes.</summary>
    public static KindStyle SharedFeature { get; } = SharedStyle();

    private static KindStyle SharedStyle()
    {
        var (light, dark) = FeaturePalette.For(FeatureMap.SharedName, []);
        return Make(light, dark, NodeStyleCatalog.Glyph("flow:feature"));
    }

    private static KindStyle Make(string fill, string border, string glyph)
    {
        var line = Color.Parse(border);
        return new KindStyle(
            new ImmutableSolidColorBrush(Color.Parse(fill)),
            new ImmutableSolidColorBrush(line),
            new ImmutableSolidColorBrush(Color.FromArgb(0x24, line.R, line.G, line.B)),
            glyph);
    }
}

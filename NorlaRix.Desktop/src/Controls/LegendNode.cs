/*
 * Avalonia user control that holds five styleable settings for a legend entry: fill and stroke
 * brushes, an icon string, a chip string and a shape kind. Each wrapper property only reads or
 * writes its registered StyledProperty, so values can come from styles, bindings or local sets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Collections;
using NorlaRix.Desktop.Converters;

namespace NorlaRix.Desktop.Controls;

public partial class LegendNode : UserControl
{
    public static readonly StyledProperty<IBrush?> FillBrushProperty =
        AvaloniaProperty.Register<LegendNode, IBrush?>(nameof(FillBrush));

    public static readonly StyledProperty<IBrush?> StrokeBrushProperty =
        AvaloniaProperty.Register<LegendNode, IBrush?>(nameof(StrokeBrush));

    public static readonly StyledProperty<string?> IconProperty =
        AvaloniaProperty.Register<LegendNode, string?>(nameof(Icon));

    public static readonly StyledProperty<string?> ChipProperty =
        AvaloniaProperty.Register<LegendNode, string?>(nameof(Chip));

    /// <summary>
    /// ShapeKind falls back to "card" when nothing sets it, while the other four properties default
    /// to null.
    /// </summary>
    public static readonly StyledProperty<string?> ShapeKindProperty =
        AvaloniaProperty.Register<LegendNode, string?>(nameof(ShapeKind), "card");

    /// <summary>
    /// InitializeComponent loads the control's paired markup each time a LegendNode is constructed.
    /// </summary>
    public LegendNode() => InitializeComponent();

    public IBrush? FillBrush { get => GetValue(FillBrushProperty); set => SetValue(FillBrushProperty, value); }
    public IBrush? StrokeBrush { get => GetValue(StrokeBrushProperty); set => SetValue(StrokeBrushProperty, value); }
    public string? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }
    public string? Chip { get => GetValue(ChipProperty); set => SetValue(ChipProperty, value); }
    public string? ShapeKind { get => GetValue(ShapeKindProperty); set => SetValue(ShapeKindProperty, value); }
}

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace NorlaRix.Desktop.Controls;

/// <summary>
/// Like <see cref="WrapPanel"/>, but picks the number of columns from the available width
/// so a run of skill cards collapses to one column on narrow layouts (drawer / small window)
/// and fans out on wide layouts, instead of always filling rows of three.
/// </summary>
public sealed class ResponsiveWrapPanel : Panel
{
    /// <summary>
    /// Minimum width of a single item. Once the panel can no longer fit two columns at this
    /// width without crowding, it drops to a single column, which reads as one tidy stack.
    /// </summary>
    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<ResponsiveWrapPanel, double>(nameof(MinItemWidth), 220d);

    public static readonly StyledProperty<double> ItemSpacingProperty =
        AvaloniaProperty.Register<ResponsiveWrapPanel, double>(nameof(ItemSpacing), 12d);

    static ResponsiveWrapPanel()
    {
        // Either value changes the column count and item width, so both measure and arrange must
        // run again.
        AffectsMeasure<ResponsiveWrapPanel>(MinItemWidthProperty, ItemSpacingProperty);
        AffectsArrange<ResponsiveWrapPanel>(MinItemWidthProperty, ItemSpacingProperty);
    }

    public double MinItemWidth
    {
        get => GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public double ItemSpacing
    {
        get => GetValue(ItemSpacingProperty);
        set => SetValue(ItemSpacingProperty, value);
    }

    private int ColumnsFor(double width, int childCount)
    {
        if (childCount <= 1)
        {
            return Math.Max(1, childCount);
        }

        // With no usable width, every item goes in one row.
        if (double.IsInfinity(width) || width <= 0)
        {
            return childCount;
        }

        // Guards against a zero or negative minimum width making the divisor zero.
        var minWidth = Math.Max(1d, MinItemWidth);
        // Columns that fit with a gap between each pair: n*w + (n-1)*s <= width, so n =
        // floor((width + s) / (w + s)). With width 700, w 220, s 12: floor(712 / 232) = 3.
        var columns = (int)Math.Floor((width + ItemSpacing) / (minWidth + ItemSpacing));
        // The result is at least one column even when width is below one item, and never more
        // columns than items, so a short run still stretches across the full width.
        return Math.Clamp(columns, 1, childCount);
    }

    private double ItemWidthFor(double width, int columns)
    {
        if (double.IsInfinity(width))
        {
            // With an unbounded width every item takes the minimum item width.
            return MinItemWidth;
        }

        // Splits the width left after the gaps evenly between the columns. With 700, 3 columns and
        // spacing 12: (700 - 24) / 3 ≈ 225.3.
        return Math.Max(1d, (width - ((columns - 1) * ItemSpacing)) / columns);
    }

    private List<Control> VisibleChildren()
    {
        var items = new List<Control>(Children.Count);
        foreach (var child in Children)
        {
            if (child is Control control && control.IsVisible)
            {
                items.Add(control);
            }
        }

        return items;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var items = VisibleChildren();
        if (items.Count == 0)
        {
            return default;
        }

        var columns = ColumnsFor(availableSize.Width, items.Count);
        var itemWidth = ItemWidthFor(availableSize.Width, columns);

        double totalHeight = 0;
        double rowHeight = 0;
        for (var i = 0; i < items.Count; i++)
        {
            items[i].Measure(new Size(itemWidth, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, items[i].DesiredSize.Height);

            // A row ends after every full set of columns or at the last item, so a partial last
            // row still adds its height.
            if ((i + 1) % columns == 0 || i == items.Count - 1)
            {
                totalHeight += rowHeight + ItemSpacing;
                rowHeight = 0;
            }
        }

        // Takes off the spacing added after the last row.
        totalHeight = Math.Max(0, totalHeight - ItemSpacing);

        // Never report an infinite width back to the parent.
        var width = double.IsInfinity(availableSize.Width)
            ? (columns * itemWidth) + ((columns - 1) * ItemSpacing)
            : availableSize.Width;

        return new Size(width, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var items = VisibleChildren();
        if (items.Count == 0)
        {
            return finalSize;
        }

        var columns = ColumnsFor(finalSize.Width, items.Count);
        var itemWidth = ItemWidthFor(finalSize.Width, columns);

        for (var i = 0; i < items.Count; i++)
        {
            // Measures again at this width because the final width can differ from the one passed
            // to measure, which would change the column count.
            items[i].Measure(new Size(itemWidth, double.PositiveInfinity));
        }

        double y = 0;
        var index = 0;
        while (index < items.Count)
        {
            double rowHeight = 0;
            // First pass finds the tallest item so every item in the row gets the same height.
            for (var col = 0; col < columns && index + col < items.Count; col++)
            {
                rowHeight = Math.Max(rowHeight, items[index + col].DesiredSize.Height);
            }

            for (var col = 0; col < columns && index < items.Count; col++, index++)
            {
                var x = col * (itemWidth + ItemSpacing);
                items[index].Arrange(new Rect(x, y, itemWidth, rowHeight));
            }

            y += rowHeight + ItemSpacing;
        }

        return finalSize;
    }
}

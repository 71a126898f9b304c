/*
 * Builds in code the visual templates for a relationships list. Each row is a three-column grid
 * holding an icon, a label and a content cell, and the content cell shows either wrapping chips or
 * a text value. Chips are bordered text whose colours come from the chip's own Soft and Accent
 * properties. All the bindings work by property name, so whatever object becomes the data context
 * must expose those names.
 */
using NorlaRix.Desktop.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class RelationshipsTab : UserControl
{
    /// <summary>
    /// Stacks rows with a 6-unit gap between them.
    /// </summary>
    private static readonly FuncTemplate<Panel?> RowsPanelTemplate =
        new(() => new StackPanel { Spacing = 6 });

    private static readonly FuncTemplate<Panel?> ChipsPanelTemplate =
        new(() => new WrapPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Ignores both template arguments, because each new chip gets its text and colours from
    /// bindings against the InfoChipViewModel data context.
    /// </summary>
    private static readonly FuncDataTemplate<InfoChipViewModel> ChipTemplate =
        new((_, _) => BuildChip());

    public RelationshipsTab()
    {
        InitializeComponent();
    }

    private static Control BuildRelationshipRow()
    {
        // The icon column is fixed at 20 and the label column at 104, and the rest goes to
        // content; a 400-wide row leaves 276.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("20,104,*"),
            Margin = new Thickness(0, 5, 0, 5)
        };

        var icon = new Icon
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 0, 0)
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(Icon.ValueProperty, new Binding("Icon"));
        // A dynamic resource re-applies the brush when the theme resources change.
        icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
        grid.Children.Add(icon);

        var label = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("muted");
        grid.Children.Add(label);

        var chips = new ItemsControl
        {
            ItemsPanel = ChipsPanelTemplate,
            ItemTemplate = ChipTemplate
        };
        Grid.SetColumn(chips, 2);
        chips.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chips"));
        // A fallback of false hides the chips when the data context has no HasChips or the binding
        // fails.
        chips.Bind(Visual.IsVisibleProperty, new Binding("HasChips") { FallbackValue = false });
        grid.Children.Add(chips);

        var value = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap
        };
        // Shares column 2 with the chips, so the two visibility bindings decide what the cell
        // shows.
        Grid.SetColumn(value, 2);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        value.Bind(Visual.IsVisibleProperty, new Binding("HasValue") { FallbackValue = false });
        value.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
        grid.Children.Add(value);

        return grid;
    }

    private static Control BuildChip()
    {
        var border = new Border
        {
            Margin = new Thickness(0, 0, 6, 4)
        };
        border.Classes.Add("datachip");
        // Soft fills the chip, and Accent colours both its border and its text.
        border.Bind(Border.BackgroundProperty, new Binding("Soft"));
        border.Bind(Border.BorderBrushProperty, new Binding("Accent"));

        var text = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Classes.Add("mono");
        text.Bind(TextBlock.ForegroundProperty, new Binding("Accent"));
        border.Child = text;

        return border;
    }
}

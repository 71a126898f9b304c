/*
 * Builds, in code rather than markup, the controls for one relationship row and one role chip,
 * plus the wrapping panel that holds the chips. Each builder returns a new, unparented control
 * whose bindings use relative paths, so whatever item it is placed under supplies Color, Category,
 * Name and FileCountLabel through its data context. The chip's buttons instead reach up to the
 * enclosing UserControl's data context for their commands, and pass their own item as the
 * parameter. The methods share no state and can be called in any order.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer
{
    public partial class RelationshipsTab : UserControl
    {
        /// <summary>
        /// The three columns hold the dot sized to its content, the category filling the remaining
        /// width so it can trim with an ellipsis, and the file count sized to its content at the
        /// right edge.
        /// </summary>
        private static Control BuildRelationshipRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };

            var dot = new Border
            {
                Width = 9,
                Height = 9,
                CornerRadius = new CornerRadius(2.5),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(dot, 0);
            // Color is bound straight to Background, so the item's Color must be a brush or
            // something that converts to one.
            dot.Bind(Border.BackgroundProperty, new Binding("Color"));
            grid.Children.Add(dot);

            var category = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(category, 1);
            category.Bind(TextBlock.TextProperty, new Binding("Category"));
            grid.Children.Add(category);

            var fileCount = new TextBlock
            {
                Classes = { "muted", "mono" },
                FontSize = 11,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(fileCount, 2);
            fileCount.Bind(TextBlock.TextProperty, new Binding("FileCountLabel"));
            grid.Children.Add(fileCount);

            return grid;
        }

        private static Control BuildRoleChipPanel()
        {
            var panel = new WrapPanel();
            // At Template priority a local value set later still replaces these; the 300 cap on
            // width makes chips wrap onto a new line once a line fills.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(Layoutable.MaxWidthProperty, 300d, BindingPriority.Template);
            return panel;
        }

        private static Control BuildRoleChip()
        {
            // ClipToBounds keeps the inner buttons' backgrounds inside the rounded corners.
            var chip = new Border
            {
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(11),
                ClipToBounds = true,
                Margin = new Thickness(0, 0, 6, 0)
            };
            chip.Bind(Border.BorderBrushProperty, new Binding("Color"));

            var layout = new StackPanel { Orientation = Orientation.Horizontal };
            chip.Child = layout;

            var showFiles = new Button { Classes = { "unveilchip" } };
            // The resource observable keeps the tooltip in step if the resource changes.
            showFiles.Bind(ToolTip.TipProperty, showFiles.GetResourceObservable("Relationships_ShowFilesHint"));
            // FindAncestor stops at the nearest UserControl above the chip, so the command comes
            // from that control's view model rather than from the chip's own item.
            showFiles.Bind(Button.CommandProperty, new Binding("DataContext.ShowChipFilesCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // An empty Binding passes the chip's whole data item as the command parameter.
            showFiles.Bind(Button.CommandParameterProperty, new Binding());

            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            showFiles.Content = content;

            var swatch = new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center
            };
            swatch.Bind(Border.BackgroundProperty, new Binding("Color"));
            content.Children.Add(swatch);

            var name = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            content.Children.Add(name);

            var fileCount = new TextBlock
            {
                Classes = { "muted", "mono" },
                FontSize = 10.5,
                VerticalAlignment = VerticalAlignment.Center
            };
            fileCount.Bind(TextBlock.TextProperty, new Binding("FileCountLabel"));
            content.Children.Add(fileCount);

            layout.Children.Add(showFiles);

            // The content is only an icon, so the automation name bound below gives assistive
            // tools a label for this button.
            var regroup = new Button
            {
                Classes = { "icon", "chipx" },
                Content = new Icon { Value = "fa-solid fa-xmark", FontSize = 10 }
            };
            regroup.Bind(AutomationProperties.NameProperty, regroup.GetResourceObservable("Relationships_Regroup_Label"));
            regroup.Bind(ToolTip.TipProperty, regroup.GetResourceObservable("Relationships_RegroupHint"));
            regroup.Bind(Button.CommandProperty, new Binding("DataContext.RegroupRoleCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            regroup.Bind(Button.CommandParameterProperty, new Binding());
            layout.Children.Add(regroup);

            // The Border holds the show-files button and the regroup button side by side.
            return chip;
        }
    }
}

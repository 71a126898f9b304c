/*
 * Builds two row layouts in code for the Relationships tab's item lists, binding each row's texts
 * and icon by property name to the row's data context. The plain row shows Icon, Name and
 * Location, with the icon tinted by Accent. The clickable row shows Icon, RelationName and Summary
 * inside a button that runs a command found on the nearest ItemsControl ancestor's data context.
 * Neither builder reads its service-provider argument.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

// Row templates for the Relationships tab: a plain, read-only row and a
// clickable row that hands its item to the page's open command.
public partial class RelationshipsTab : UserControl {
    /// <summary>
    /// Each call creates a new, unshared control tree and caches nothing, so every row gets its own
    /// controls.
    /// </summary>
    private static class RowTemplates {
        public static object BuildRelationRow(IServiceProvider serviceProvider) {
            var border = new Border();
            border.Classes.Add("rowline");

            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            border.Child = grid;

            var icon = new Icon();
            Grid.SetColumn(icon, 0);
            // Bindings are by path name, so the row item must expose Icon and Accent or the icon
            // shows no value.
            icon.Bind(Icon.ValueProperty, new Binding("Icon"));
            icon.Bind(TemplatedControl.ForegroundProperty, new Binding("Accent"));
            icon.FontSize = 10;
            icon.VerticalAlignment = VerticalAlignment.Top;
            // Top alignment and a 3-pixel top margin keep the icon beside the name line rather
            // than centred across both text lines.
            icon.Margin = new Thickness(0, 3, 9, 0);
            grid.Children.Add(icon);

            var textStack = new StackPanel();
            Grid.SetColumn(textStack, 1);
            textStack.Spacing = 2;
            grid.Children.Add(textStack);

            var nameText = new TextBlock();
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            nameText.FontSize = 12;
            // A dynamic resource keeps the brush in step with theme changes instead of fixing it
            // once at build time.
            nameText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            textStack.Children.Add(nameText);

            var locationText = new TextBlock();
            locationText.Bind(TextBlock.TextProperty, new Binding("Location"));
            locationText.Classes.Add("mono");
            locationText.Classes.Add("muted");
            locationText.FontSize = 10;
            locationText.TextTrimming = TextTrimming.CharacterEllipsis;
            textStack.Children.Add(locationText);

            return border;
        }

        public static object BuildRelatedItemRow(IServiceProvider serviceProvider) {
            var border = new Border();
            border.Classes.Add("sugrow");
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderSoftBrush"));

            var button = new Button();
            border.Child = button;
            button.Classes.Add("linkrow");
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.Padding = new Thickness(8, 7, 8, 7);
            // The button's own data context is the row item, so the command path climbs to the
            // ItemsControl and reads OpenRelatedItemCommand from that control's data context; with
            // no ItemsControl ancestor, no command is bound.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenRelatedItemCommand") {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // An empty path binds to the whole data context, so the clicked row item is passed to
            // the command.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            button.Content = grid;

            var icon = new Icon();
            Grid.SetColumn(icon, 0);
            icon.Bind(Icon.ValueProperty, new Binding("Icon"));
            icon.FontSize = 11;
            icon.Margin = new Thickness(0, 0, 9, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            // Unlike the plain row, this icon takes the theme's muted brush rather than a per-item
            // accent.
            icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
            grid.Children.Add(icon);

            var textStack = new StackPanel();
            Grid.SetColumn(textStack, 1);
            textStack.Spacing = 1;
            grid.Children.Add(textStack);

            var nameText = new TextBlock();
            nameText.Bind(TextBlock.TextProperty, new Binding("RelationName"));
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            // The tooltip repeats the name so text cut off by the ellipsis can still be read.
            nameText.Bind(ToolTip.TipProperty, new Binding("RelationName"));
            textStack.Children.Add(nameText);

            var summaryText = new TextBlock();
            summaryText.Bind(TextBlock.TextProperty, new Binding("Summary"));
            summaryText.Classes.Add("mono");
            summaryText.Classes.Add("muted");
            summaryText.FontSize = 9.5;
            summaryText.TextTrimming = TextTrimming.CharacterEllipsis;
            textStack.Children.Add(summaryText);

            return border;
        }
    }
}

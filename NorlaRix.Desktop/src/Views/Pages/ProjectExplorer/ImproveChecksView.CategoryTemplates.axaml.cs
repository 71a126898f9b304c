/*
 * Builds in code the item templates and items panels for the improve-checks page: category chips
 * laid out in a wrap panel, one text line per guidance step, and a responsive wrap panel for
 * findings. Each builder creates a new control tree each time it is called, and its bindings
 * resolve against the item set as that control's DataContext. The chip's command is the one
 * exception: it reaches up to the enclosing UserControl's view model.
 */
namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using NorlaRix.Desktop.Controls;
using Projektanker.Icons.Avalonia;
using System;
public partial class ImproveChecksView : UserControl
{
    private partial class Templates
    {
        public static object BuildCategoryItemsPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel();
        }

        public static object BuildCategoryItem(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Classes.Add("navchip");
            // The "active" class follows IsSelected, so chip styles can mark the selected category
            // without a separate template.
            button.BindClass("active", new Binding("IsSelected"), null);
            button.Margin = new Thickness(0, 0, 8, 6);
            button.Bind(TemplatedControl.BackgroundProperty, new Binding("ChipBackground"));
            button.Bind(TemplatedControl.BorderBrushProperty, new Binding("ChipBorderBrush"));
            button.Bind(TemplatedControl.ForegroundProperty, new Binding("ChipForeground"));
            button.Bind(TemplatedControl.BorderThicknessProperty, new Binding("ChipBorderThickness"));
            button.Bind(TemplatedControl.FontWeightProperty, new Binding("ChipFontWeight"));
            // The chip's DataContext is the category item, so the command is fetched from the
            // nearest ancestor UserControl's DataContext instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectCategoryCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A path-less binding passes the whole category item as the parameter, which tells the
            // shared command which chip was pressed.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7
            };
            button.Content = content;

            var icon = new Icon();
            content.Children.Add(icon);
            icon.Bind(Icon.ValueProperty, new Binding("IconValue"));
            icon.FontSize = 10.5;
            // The icon, the label and the count all bind ChipForeground, so they change colour
            // together with the chip.
            icon.Bind(TemplatedControl.ForegroundProperty, new Binding("ChipForeground"));
            icon.VerticalAlignment = VerticalAlignment.Center;

            var label = new TextBlock();
            content.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("ShortLabel"));
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Bind(TextBlock.ForegroundProperty, new Binding("ChipForeground"));

            var count = new TextBlock();
            content.Children.Add(count);
            count.Bind(TextBlock.TextProperty, new Binding("SelectedCount"));
            count.Classes.Add("mono");
            count.FontSize = 10;
            count.Opacity = 0.75;
            count.Bind(TextBlock.ForegroundProperty, new Binding("ChipForeground"));
            count.VerticalAlignment = VerticalAlignment.Center;

            return button;
        }

        public static object BuildGuidanceStepItem(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // A path-less binding shows the step item itself as the text.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            textBlock.FontSize = 12.5;
            textBlock.TextWrapping = TextWrapping.Wrap;
            textBlock.Margin = new Thickness(0, 0, 0, 3);
            // The binding follows the resource, so the text colour updates if TextPrimaryBrush is
            // replaced.
            textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("TextPrimaryBrush"));
            return textBlock;
        }

        public static object BuildFindingsItemsPanel(IServiceProvider serviceProvider)
        {
            var panel = new ResponsiveWrapPanel();
            // These values are set at template priority rather than as local values, so a local
            // value set on the panel still takes precedence.
            panel.SetValue(ResponsiveWrapPanel.MinItemWidthProperty, 460d, BindingPriority.Template);
            panel.SetValue(ResponsiveWrapPanel.ItemSpacingProperty, 14d, BindingPriority.Template);
            return panel;
        }
    }
}

/*
 * Builds in code a clickable row for one link, with an icon and a count tinted by the item's
 * Accent and a label between them. Every value binds to whatever item the row receives, while a
 * click runs a drill command taken from the enclosing UserControl's data context, passing the
 * item's Focus.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;
namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer
{
    public partial class RelationshipsTab : UserControl
    {
        /// <summary>
        /// Both lambda arguments are ignored, so the row reaches its item only through the
        /// inherited DataContext, and a new control tree is built on every call.
        /// </summary>
        internal static readonly FuncDataTemplate<object> LinkRowTemplate =
            new FuncDataTemplate<object>((_, _) => BuildLinkRow());

        private static Control BuildLinkRow()
        {
            var button = new Button
            {
                Padding = new Thickness(11, 9, 11, 9),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            button.Classes.Add("linkrow");
            button.Bind(Button.IsEnabledProperty, new Binding("CanDrill"));
            // The ancestor lookup makes the command come from the nearest UserControl's view model
            // rather than from the row's item.
            button.Bind(Button.CommandProperty, new Binding("DataContext.NodePanel.DrillFlowCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            button.Bind(Button.CommandParameterProperty, new Binding("Focus"));

            // Icon and count keep their natural width, and the label takes the remaining space.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };
            button.Content = grid;

            var icon = new Icon
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
            };
            Grid.SetColumn(icon, 0);
            icon.Bind(Icon.ValueProperty, new Binding("Icon"));
            icon.Bind(Icon.ForegroundProperty, new Binding("Accent"));
            grid.Children.Add(icon);

            // Long labels end in an ellipsis and do not push the count out of view.
            var label = new TextBlock
            {
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            // Binding to the resource observable keeps the brush current when resources change.
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextPrimaryBrush"));
            grid.Children.Add(label);

            var count = new TextBlock
            {
                FontSize = 13.5,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(count, 2);
            count.Classes.Add("mono");
            count.Bind(TextBlock.TextProperty, new Binding("Count"));
            count.Bind(TextBlock.ForegroundProperty, new Binding("Accent"));
            grid.Children.Add(count);

            return button;
        }
    }
}

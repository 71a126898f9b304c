using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class ImproveChecksView : UserControl
{
    private partial class Templates
    {
        /// <summary>
        /// Builds one suggested-check entry. The bound item must expose IconKind, Title and
        /// Description, which are matched by name at run time.
        /// </summary>
        public static object BuildSkipItem(IServiceProvider serviceProvider)
        {
            var root = new StackPanel
            {
                Spacing = 7d,
                Margin = new Thickness(0d, 0d, 0d, 9d)
            };

            // The divider comes first, so a line also sits above the first entry.
            var divider = new Border();
            divider.Classes.Add("divider");
            root.Children.Add(divider);

            // The icon keeps its natural width and the text takes the rest, so long titles wrap
            // instead of widening the row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            root.Children.Add(grid);

            var icon = new Projektanker.Icons.Avalonia.Icon();
            Grid.SetColumn(icon, 0);
            icon.Bind(Projektanker.Icons.Avalonia.Icon.ValueProperty, new Binding("IconKind"));
            icon.FontSize = 11d;
            // A resource observable, unlike a one-time lookup, updates the brush whenever the
            // resource changes.
            icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("TextMutedBrush"));
            // Top alignment keeps the icon beside the first title line when the title wraps.
            icon.VerticalAlignment = VerticalAlignment.Top;
            icon.Margin = new Thickness(0d, 2d, 9d, 0d);
            grid.Children.Add(icon);

            var textPanel = new StackPanel
            {
                Spacing = 2d
            };
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontSize = 11.5d;
            title.FontWeight = FontWeight.SemiBold;
            title.TextWrapping = TextWrapping.Wrap;
            title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextSecondaryBrush"));
            textPanel.Children.Add(title);

            var description = new TextBlock();
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.Classes.Add("muted");
            description.FontSize = 10.5d;
            description.TextWrapping = TextWrapping.Wrap;
            textPanel.Children.Add(description);

            return root;
        }

        /// <summary>
        /// Builds one set-aside entry: its description plus a button that restores it.
        /// </summary>
        public static object BuildDismissalItem(IServiceProvider serviceProvider)
        {
            var root = new StackPanel
            {
                Spacing = 7d,
                Margin = new Thickness(0d, 0d, 0d, 9d)
            };

            var divider = new Border();
            divider.Classes.Add("divider");
            root.Children.Add(divider);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            root.Children.Add(grid);

            var description = new TextBlock();
            Grid.SetColumn(description, 0);
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.FontSize = 11.5d;
            description.TextWrapping = TextWrapping.Wrap;
            description.VerticalAlignment = VerticalAlignment.Center;
            description.Margin = new Thickness(0d, 0d, 10d, 0d);
            description.Bind(TextBlock.ForegroundProperty, description.GetResourceObservable("TextSecondaryBrush"));
            grid.Children.Add(description);

            var restoreButton = new Button();
            Grid.SetColumn(restoreButton, 1);
            restoreButton.Classes.Add("navchip");
            restoreButton.VerticalAlignment = VerticalAlignment.Center;
            restoreButton.Bind(ContentControl.ContentProperty, restoreButton.GetResourceObservable("Improve_Restore"));
            // An entry's data context is the item itself, so the command is read from the data
            // context of the nearest enclosing UserControl.
            restoreButton.Bind(Button.CommandProperty, new Binding("DataContext.RestoreCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A binding with no path passes the item itself to the command.
            restoreButton.Bind(Button.CommandParameterProperty, new Binding());
            grid.Children.Add(restoreButton);

            return root;
        }
    }
}

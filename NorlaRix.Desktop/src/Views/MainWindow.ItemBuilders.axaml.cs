/*
 * Builds the controls the main window uses to show sidebar entries and branch choices. The
 * branch-choice builder returns a three-column header row whose content comes from bindings on
 * property names, so the row shows whatever data context it ends up with, not the object passed
 * in.
 */
#pragma warning disable CS0168
#pragma warning disable CS0219
#pragma warning disable CS0414
#pragma warning disable CS0649
#pragma warning disable CS0618
#pragma warning disable CS0067
#pragma warning disable CS8019
#nullable enable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Hands the work to Templates.BuildSidebarEntry; neither item nor scope is read here.
        /// </summary>
        private static Control BuildNavItem(NorlaRix.Desktop.ViewModels.SidebarItemViewModel item, INameScope scope) =>
            (Control)Templates.BuildSidebarEntry(null!);

        private static Control BuildBranchChoiceItem(NorlaRix.Desktop.ViewModels.Pages.BranchChoice choice, INameScope scope) =>
            BuildItemHeader();

        private static Control BuildItemHeader()
        {
            // The Auto, star, Auto columns let both icons keep their natural width, while the
            // title takes the remaining space and is the only part that shrinks.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };

            var icon = new Projektanker.Icons.Avalonia.Icon
            {
                FontSize = 10,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(icon, 0);
            // Binding paths resolve against the inherited DataContext, so the item's view model
            // needs properties named Icon, Title and IsLocked.
            icon.Bind(Projektanker.Icons.Avalonia.Icon.ValueProperty, new Binding("Icon"));
            grid.Children.Add(icon);

            var title = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            grid.Children.Add(title);

            var lockIcon = new Projektanker.Icons.Avalonia.Icon
            {
                Value = "fa-solid fa-lock",
                FontSize = 9,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(lockIcon, 2);
            // The colour comes from an observable resource lookup, so it follows
            // TextSecondaryBrush once the grid is attached and whenever that resource changes.
            lockIcon.Bind(TemplatedControl.ForegroundProperty, lockIcon.GetResourceObservable("TextSecondaryBrush"));
            // The lock is hidden when IsLocked is false, and a hidden child in an Auto column
            // takes no width.
            lockIcon.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
            grid.Children.Add(lockIcon);

            return grid;
        }
    }
}

/*
 * Builds in code the row control used by the pivots tab's lists. Each row is a three-column grid:
 * a rank on the left; the name, optional kind and role badges and the location in the middle; and
 * two count badges on the right. Both row builders on PivotsTab call the same
 * Templates.BuildListRow, so pivot rows and file pivot rows look the same. Every item value comes
 * from a binding by property path, so a row shows data only once its data context has Rank, Name,
 * Location, the badge members, FanInText and FanOutText. Theme colours and tooltip text come from
 * dynamic resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer
{
    public partial class PivotsTab : UserControl
    {
        /// <summary>
        /// BuildListRow returns object, hence the cast. Its provider parameter is never read, so
        /// null! only satisfies the non-nullable signature.
        /// </summary>
        private static Control BuildPivotRow() => (Control)Templates.BuildListRow(null!);

        /// <summary>
        /// Uses the same template as BuildPivotRow, so any change to BuildListRow changes both
        /// lists.
        /// </summary>
        private static Control BuildFilePivotRow() => (Control)Templates.BuildListRow(null!);

        private partial class Templates
        {
            /// <summary>
            /// Builds a fresh control tree on each call, so rows never share child controls.
            /// </summary>
            public static object BuildListRow(IServiceProvider prov)
            {
                // The star middle column takes whatever width is left after the rank and counters,
                // which lets the name and location trim with an ellipsis instead of pushing the
                // counters out of view.
                var row = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Margin = new Thickness(4, 7, 4, 7),
                    Cursor = new Cursor(StandardCursorType.Hand)
                };

                // The fixed width of 22 with right alignment makes ranks end at the same edge on
                // every row, so "9" and "12" line up.
                var indent = new TextBlock
                {
                    Classes = { "mono", "muted" },
                    FontSize = 11,
                    Width = 22,
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                indent.Bind(TextBlock.TextProperty, new Binding("Rank"));
                Grid.SetColumn(indent, 0);
                row.Children.Add(indent);

                var details = new StackPanel
                {
                    Spacing = 3,
                    Margin = new Thickness(11, 0, 8, 0)
                };
                Grid.SetColumn(details, 1);
                row.Children.Add(details);

                var header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };
                details.Children.Add(header);

                var name = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                // A dynamic resource lets the name colour follow theme changes without rebuilding
                // the row.
                name.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
                header.Children.Add(name);

                // The kind and role badges add per-item colour and disappear when the matching flag
                // is false.
                header.Children.Add(CreateInlineBadge("HasKind", "KindSoft", "KindText", "KindBrush"));
                header.Children.Add(CreateInlineBadge("HasRole", "RoleSoft", "RoleText", "RoleBrush"));

                // Despite its name, this block shows the item's Location.
                var snippet = new TextBlock
                {
                    Classes = { "mono", "muted" },
                    FontSize = 10.5,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                snippet.Bind(TextBlock.TextProperty, new Binding("Location"));
                details.Children.Add(snippet);

                var counters = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(counters, 2);
                row.Children.Add(counters);

                counters.Children.Add(CreateCountBadge("Pivots_UsedBy", "fa-solid fa-arrow-right-to-bracket", "FanInText"));
                counters.Children.Add(CreateCountBadge("Pivots_Uses", "fa-solid fa-arrow-right-from-bracket", "FanOutText"));

                return row;
            }

            /// <summary>
            /// All four arguments are binding paths on the item, not values. The item supplies the
            /// badge colours itself, and visibilityPath must resolve to a bool for IsVisible.
            /// </summary>
            private static Border CreateInlineBadge(string visibilityPath, string backgroundPath, string countPath, string foregroundPath)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 1, 5, 1),
                    VerticalAlignment = VerticalAlignment.Center
                };
                badge.Bind(Border.BackgroundProperty, new Binding(backgroundPath));
                // When the flag is false the badge is not visible, and the horizontal StackPanel
                // gives it no space, so the name sits alone.
                badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

                var count = new TextBlock
                {
                    FontSize = 8.5,
                    FontWeight = FontWeight.Bold,
                    Classes = { "mono" }
                };
                count.Bind(TextBlock.TextProperty, new Binding(countPath));
                count.Bind(TextBlock.ForegroundProperty, new Binding(foregroundPath));
                badge.Child = count;

                return badge;
            }

            /// <summary>
            /// tipKey is a resource key, looked up dynamically rather than shown as text. iconValue
            /// is an icon identifier handed to the Icon control, and countPath names the item
            /// property holding the count text.
            /// </summary>
            private static Border CreateCountBadge(string tipKey, string iconValue, string countPath)
            {
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(6, 2, 6, 2)
                };
                badge.Bind(Border.BackgroundProperty, new DynamicResourceExtension("CodeBackgroundBrush"));
                badge.Bind(ToolTip.TipProperty, new DynamicResourceExtension(tipKey));

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5
                };
                badge.Child = content;

                var icon = new Icon
                {
                    Value = iconValue,
                    FontSize = 9,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The muted brush keeps the icon quieter than the primary-coloured count beside
                // it.
                icon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextMutedBrush"));
                content.Children.Add(icon);

                var count = new TextBlock
                {
                    Classes = { "mono" },
                    FontSize = 11.5,
                    FontWeight = FontWeight.SemiBold
                };
                // The count is bound as text, so FanInText and FanOutText are shown exactly as the
                // item provides them.
                count.Bind(TextBlock.TextProperty, new Binding(countPath));
                count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
                content.Children.Add(count);

                return badge;
            }
        }
    }
}

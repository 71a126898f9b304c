/*
 * Builds in code, not markup, the control tree for one finding card, with every item-specific
 * value bound to the item that becomes the card's DataContext. Three small helpers make the
 * bindings: plain one-step bindings, visibility bindings that fall back to hidden, and dynamic
 * resource lookups for theme brushes and localized strings. BuildFindingItem creates each section
 * as a local (dismiss button, header, next-step box, evidence list, navigate button, guidance box)
 * and stacks them top to bottom in a body panel. It then places the body and an informational
 * footer in a three-row grid inside a card border. The service provider is not used here except to
 * hand it to BuildEvidenceGroup for each evidence group item.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Desktop.ViewModels.Pages;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer
{
    public partial class ImproveChecksView : UserControl
    {
        private partial class Templates
        {
            /// <summary>
            /// A one-step path on the item, so the target updates when the item raises
            /// PropertyChanged for that property.
            /// </summary>
            private static Binding Bound(string path) => new(path);

            /// <summary>
            /// Used for every IsVisible binding in the card, so optional sections stay hidden
            /// unless the item says otherwise.
            /// </summary>
            private static Binding BoundVisibility(string path)
            {
                // Bound returns a new Binding on each call, so setting the fallback here changes
                // only this binding and not the plain bindings made elsewhere.
                Binding binding = Bound(path);
                // The fallback is used when the path cannot be resolved, for example while
                // DataContext is still null or the item has no such property. The section then
                // gets false and is hidden, instead of IsVisible keeping its default of true and
                // showing an empty section.
                binding.FallbackValue = false;
                return binding;
            }

            /// <summary>
            /// A dynamic resource is looked up by key up the resource tree and is re-applied when
            /// that resource changes, so theme brushes and localized strings follow runtime
            /// switches without rebuilding the card.
            /// </summary>
            private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

            /// <summary>
            /// Each call creates a new, independent control tree, so no control is shared between
            /// items. The [!Property] = value indexer form attaches a binding or resource to that
            /// property, while a plain [Property] = value sets a fixed value. The card is returned
            /// as object.
            /// </summary>
            public static object BuildFindingItem(IServiceProvider serviceProvider)
            {
                // The card's DataContext is the item, so the command is looked up on the nearest
                // UserControl's DataContext. The empty binding passes the item
                // itself as the parameter, telling the command which entry to dismiss.
                var dismissButton = new Button
                {
                    [Grid.ColumnProperty] = 3,
                    Classes = { "icon" },
                    VerticalAlignment = VerticalAlignment.Top,
                    [!AutomationProperties.NameProperty] = Resource("Improve_Dismiss_Hint"),
                    [!ToolTip.TipProperty] = Resource("Improve_Dismiss_Hint"),
                    [!Button.CommandProperty] = new Binding("DataContext.DismissCommand")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                        {
                            AncestorType = typeof(UserControl)
                        }
                    },
                    [!Button.CommandParameterProperty] = new Binding(),
                    Content = new Icon
                    {
                        Value = "fa-solid fa-eye-slash",
                        FontSize = 11d
                    }
                };

                // Column widths are Auto for the icon badge, star for the title stack, Auto for
                // the count pill and Auto for the dismiss button, which puts itself in column 3.
                // Because only column 1 is star-sized, the title takes whatever width is left
                // after the fixed-size parts and is the part that wraps.
                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                    Children =
                    {
                        new Border
                        {
                            // A 36 by 36 badge whose 12-unit right margin separates it from the
                            // title. Its background and glyph colour are both read from the item,
                            // so each finding can carry its own accent.
                            [Grid.ColumnProperty] = 0,
                            [!Border.BackgroundProperty] = Bound("AccentSoft"),
                            CornerRadius = new CornerRadius(9d),
                            Width = 36d,
                            Height = 36d,
                            Margin = new Thickness(0d, 0d, 12d, 0d),
                            VerticalAlignment = VerticalAlignment.Top,
                            Child = new Icon
                            {
                                [!Icon.ValueProperty] = Bound("Icon"),
                                FontSize = 15d,
                                [!Icon.ForegroundProperty] = Bound("Accent"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        },
                        new StackPanel
                        {
                            [Grid.ColumnProperty] = 1,
                            Spacing = 6d,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Wrapping takes effect because the star column limits the
                                    // title's width; in an Auto column the text would measure at
                                    // full length and never wrap.
                                    [!TextBlock.TextProperty] = Bound("Title"),
                                    FontWeight = FontWeight.SemiBold,
                                    FontSize = 15d,
                                    TextWrapping = TextWrapping.Wrap,
                                    LineHeight = 20d,
                                    [!TextBlock.ForegroundProperty] = Resource("TextPrimaryBrush")
                                },
                                new Border
                                {
                                    [!Border.BackgroundProperty] = Bound("PrioritySoft"),
                                    CornerRadius = new CornerRadius(4d),
                                    Padding = new Thickness(6d, 2d, 6d, 2d),
                                    HorizontalAlignment = HorizontalAlignment.Left,
                                    Child = new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = Bound("PriorityText"),
                                        FontSize = 9d,
                                        FontWeight = FontWeight.Bold,
                                        Classes = { "mono" },
                                        [!TextBlock.ForegroundProperty] = Bound("PriorityBrush")
                                    }
                                }
                            }
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 2,
                            [!Border.BackgroundProperty] = Resource("SurfaceMutedBrush"),
                            CornerRadius = new CornerRadius(8d),
                            Padding = new Thickness(8d, 2d, 8d, 2d),
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(10d, 2d, 6d, 0d),
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = Bound("CountText"),
                                Classes = { "mono" },
                                FontSize = 11d,
                                [!TextBlock.ForegroundProperty] = Resource("TextSecondaryBrush")
                            }
                        },
                        dismissButton
                    }
                };

                // A 3-unit border on the left edge only, with rounded right corners, draws an
                // accent bar beside the next-step text. Left alignment makes the box only as wide
                // as its content instead of the whole body width, and the text's MaxWidth of 600
                // caps that width.
                var nextStep = new Border
                {
                    [!Border.BackgroundProperty] = Bound("AccentSoft"),
                    [!Border.BorderBrushProperty] = Bound("Accent"),
                    BorderThickness = new Thickness(3d, 0d, 0d, 0d),
                    CornerRadius = new CornerRadius(0d, 7d, 7d, 0d),
                    Padding = new Thickness(11d, 9d, 11d, 9d),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    [!Visual.IsVisibleProperty] = BoundVisibility("HasNextStep"),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        Children =
                        {
                            new Icon
                            {
                                // Top alignment and a 2-unit top margin keep the arrow level with
                                // the first line of text when the step text wraps onto several
                                // lines.
                                [Grid.ColumnProperty] = 0,
                                Value = "fa-solid fa-circle-arrow-right",
                                FontSize = 12d,
                                Margin = new Thickness(0d, 2d, 9d, 0d),
                                VerticalAlignment = VerticalAlignment.Top,
                                [!Icon.ForegroundProperty] = Bound("Accent")
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = Bound("NextStep"),
                                FontSize = 13d,
                                TextWrapping = TextWrapping.Wrap,
                                MaxWidth = 600d,
                                LineHeight = 19d,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                [!TextBlock.ForegroundProperty] = Resource("TextPrimaryBrush")
                            }
                        }
                    }
                };

                // Each evidence group gets a freshly built control from BuildEvidenceGroup, which receives
                // the same service provider. The template applies only to
                // AdviceEvidenceGroupViewModel items.
                var evidenceGroups = new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = Bound("EvidenceGroups"),
                    [!Visual.IsVisibleProperty] = BoundVisibility("HasEvidenceGroups"),
                    ItemTemplate = new FuncDataTemplate<AdviceEvidenceGroupViewModel>(
                        (_, _) => (Control)BuildEvidenceGroup(serviceProvider))
                };

                // Unlike the dismiss button, the command here is bound on the item itself, so no
                // ancestor lookup is needed and no parameter is passed. The chip is hidden when
                // CanNavigate is false or cannot be read.
                var navigateButton = new Button
                {
                    Classes = { "navchip" },
                    HorizontalAlignment = HorizontalAlignment.Left,
                    [!Button.CommandProperty] = Bound("NavigateCommand"),
                    [!Visual.IsVisibleProperty] = BoundVisibility("CanNavigate"),
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 7d,
                        Children =
                        {
                            new Icon
                            {
                                // The glyph name comes from the item, so the chip's icon can
                                // differ from one finding to the next alongside its label.
                                [!Icon.ValueProperty] = Bound("NavigateIcon"),
                                FontSize = 9d,
                                VerticalAlignment = VerticalAlignment.Center
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = Bound("NavigateLabel"),
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }
                    }
                };

                // The guidance box takes its accent colours from theme resources rather than from
                // the item's Accent properties, so it looks the same on every card whatever the
                // finding's own colour.
                var guidance = new Border
                {
                    [!Border.BackgroundProperty] = Resource("AccentSoftBrush"),
                    [!Border.BorderBrushProperty] = Resource("AccentBrush"),
                    BorderThickness = new Thickness(1d),
                    CornerRadius = new CornerRadius(7d),
                    Padding = new Thickness(11d, 9d, 11d, 9d),
                    [!Visual.IsVisibleProperty] = BoundVisibility("HasGuidance"),
                    Child = new StackPanel
                    {
                        Spacing = 6d,
                        Children =
                        {
                            new StackPanel
                            {
                                // A horizontal label row: a fixed glyph followed by a localized
                                // caption, both in the theme accent brush and centred vertically
                                // against each other.
                                Orientation = Orientation.Horizontal,
                                Spacing = 7d,
                                Children =
                                {
                                    new Icon
                                    {
                                        // The glyph name is fixed, unlike the header and navigate
                                        // icons, which are bound to the item.
                                        Value = "fa-solid fa-wand-magic-sparkles",
                                        FontSize = 9.5,
                                        [!Icon.ForegroundProperty] = Resource("AccentBrush"),
                                        VerticalAlignment = VerticalAlignment.Center
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = Resource("Guidance_Label"),
                                        FontSize = 9d,
                                        FontWeight = FontWeight.Bold,
                                        Classes = { "mono" },
                                        [!TextBlock.ForegroundProperty] = Resource("AccentBrush"),
                                        VerticalAlignment = VerticalAlignment.Center
                                    }
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = Bound("Guidance"),
                                FontSize = 12d,
                                TextWrapping = TextWrapping.Wrap,
                                MaxWidth = 620d,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                [!TextBlock.ForegroundProperty] = Resource("TextPrimaryBrush")
                            }
                        }
                    }
                };

                // Row 0 of the card grid. Children appear top to bottom in the order listed, 10
                // units apart. Sections whose visibility binding yields false are left out of
                // layout and take no height, so a finding with no next step, check id, evidence,
                // navigation, hidden count or guidance shrinks to header and summary.
                var body = new StackPanel
                {
                    [Grid.RowProperty] = 0,
                    Spacing = 10d,
                    Children =
                    {
                        header,
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = Bound("Summary"),
                            FontSize = 12.5,
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 620d,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            [!TextBlock.ForegroundProperty] = Resource("TextSecondaryBrush")
                        },
                        nextStep,
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = Bound("CheckId"),
                            Classes = { "muted", "mono" },
                            FontSize = 10d,
                            TextWrapping = TextWrapping.Wrap,
                            [!Visual.IsVisibleProperty] = BoundVisibility("HasCheckId")
                        },
                        evidenceGroups,
                        navigateButton,
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = Bound("HiddenText"),
                            Classes = { "muted" },
                            FontSize = 10.5,
                            [!Visual.IsVisibleProperty] = BoundVisibility("HasHidden")
                        },
                        guidance
                    }
                };

                // The footer sits in row 2, and row 1 is star-sized and left empty. When the card
                // is given more height than its content needs, the spare height goes into row 1
                // and pushes the footer to the bottom. The 12-unit top margin keeps a gap when
                // there is no spare height.
                var footer = new Border
                {
                    [Grid.RowProperty] = 2,
                    [!Border.BackgroundProperty] = Resource("SurfaceMutedBrush"),
                    CornerRadius = new CornerRadius(7d),
                    Padding = new Thickness(11d, 9d, 11d, 9d),
                    Margin = new Thickness(0d, 12d, 0d, 0d),
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        Children =
                        {
                            new Icon
                            {
                                // A 1-unit top nudge and top alignment line the info icon up with
                                // the first line of the limits text, which wraps at 600 units and
                                // may run over several lines.
                                [Grid.ColumnProperty] = 0,
                                Value = "fa-solid fa-circle-info",
                                FontSize = 11d,
                                [!Icon.ForegroundProperty] = Resource("TextSecondaryBrush"),
                                VerticalAlignment = VerticalAlignment.Top,
                                Margin = new Thickness(0d, 1d, 9d, 0d)
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = Bound("Limits"),
                                FontSize = 10.5,
                                TextWrapping = TextWrapping.Wrap,
                                MaxWidth = 600d,
                                LineHeight = 16d,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                [!TextBlock.ForegroundProperty] = Resource("TextSecondaryBrush")
                            }
                        }
                    }
                };

                // The "card" style class supplies the card's look. The local Margin of zero takes
                // precedence over any margin a style setter gives, and Stretch with MaxWidth 740
                // fills narrower containers but stops growing in wider ones.
                var card = new Border
                {
                    Classes = { "card" },
                    Margin = new Thickness(0d),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    MaxWidth = 740d,
                    Child = new Grid
                    {
                        RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                        Children =
                        {
                            body,
                            footer
                        }
                    }
                };

                // Body and footer are the only children of the grid; row 1 holds nothing and
                // exists only to absorb extra height.
                return card;
            }
        }
    }
}

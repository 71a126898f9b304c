/*
 * Builds in code the controls for one sidebar navigation entry: a root Panel holding a Popup quick
 * card and a navigation Button, both bound to the entry's data context. The popup opens and closes
 * through a two-way binding to IsQuickOpen. Its card switches its data context to QuickPanel, so
 * the title, the close and promote commands and the shown content all resolve against that object.
 * The button stacks an active background, a named hover layer and two alternative layouts, and
 * IsCollapsed picks which layout shows. Brushes and texts come from dynamic resources, so they
 * follow resource changes at runtime.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorlaRix.Desktop.Views {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : Window {
        
        private partial class Templates {
            
            /// <summary>
            /// The serviceProvider argument is not read. Each call returns a new root, so every
            /// entry gets its own controls and its own name scope.
            /// </summary>
            public static object BuildSidebarEntry(global::System.IServiceProvider serviceProvider) {
                Panel root = new Panel();
                NameScope nameScope = new NameScope();
                // A name scope per entry keeps the name HoverBg registered below unique to this
                // entry, so lookups by that name stay inside it.
                NameScope.SetNameScope(root, nameScope);

                // Quick card shown beside the navigation button
                Popup popup = new Popup();
                root.Children.Add(popup);
                // The popup's logical parent is the root Panel, and the nav button below is a
                // sibling, not an ancestor. The matched Button must therefore lie above the root.
                popup.Bind(Popup.PlacementTargetProperty, new Binding
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Button),
                        Tree = TreeType.Logical
                    }
                });
                // With this placement and the offsets below, the card sits 10 units right of the
                // target's right edge, with its top 8 units above the target's top.
                popup.Placement = PlacementMode.RightEdgeAlignedTop;
                popup.HorizontalOffset = 10.0;
                popup.VerticalOffset = -8.0;
                // With light dismiss off, a click outside does not close the card. It closes only
                // when IsOpen changes, through the binding or on the popup itself.
                popup.IsLightDismissEnabled = false;
                // TwoWay writes the popup's own IsOpen changes back to IsQuickOpen, so the source
                // does not keep reporting an open card after it has closed.
                popup.Bind(Popup.IsOpenProperty, new Binding("IsQuickOpen") { Mode = BindingMode.TwoWay });

                Border card = new Border();
                popup.Child = card;
                card.Classes.Add("quickcard");
                // From here down, every binding in the card resolves against the QuickPanel object
                // instead of the entry itself.
                card.Bind(StyledElement.DataContextProperty, new Binding("QuickPanel"));

                Grid cardGrid = new Grid();
                card.Child = cardGrid;
                // The header and separator take their natural height, and the scroll area gets all
                // the remaining height of the card.
                cardGrid.RowDefinitions = new RowDefinitions("Auto,Auto,*");

                Grid header = new Grid();
                cardGrid.Children.Add(header);
                Grid.SetRow(header, 0);
                // The title takes whatever width the close button leaves, and it trims with an
                // ellipsis rather than pushing the button out.
                header.ColumnDefinitions = new ColumnDefinitions("*,Auto");

                TextBlock title = new TextBlock();
                header.Children.Add(title);
                Grid.SetColumn(title, 0);
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.Classes.Add("h3");
                title.VerticalAlignment = VerticalAlignment.Center;
                title.TextTrimming = TextTrimming.CharacterEllipsis;

                Button closeButton = new Button();
                header.Children.Add(closeButton);
                Grid.SetColumn(closeButton, 1);
                closeButton.Classes.Add("icon");
                closeButton.Bind(Button.CommandProperty, new Binding("CloseCommand"));
                closeButton.VerticalAlignment = VerticalAlignment.Center;
                // The same resource supplies both the accessible name and the tooltip, because the
                // button shows only an icon.
                closeButton.Bind(AutomationProperties.NameProperty, new DynamicResourceExtension("Action_Close"));
                closeButton.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Action_Close"));
                closeButton.Content = new Projektanker.Icons.Avalonia.Icon
                {
                    Value = "fa-solid fa-xmark",
                    FontSize = 12.0
                };

                Border separator = new Border();
                cardGrid.Children.Add(separator);
                Grid.SetRow(separator, 1);
                separator.Height = 1.0;
                // The separator takes 21 units of height in all: 1 for the line plus 10 above and
                // 10 below.
                separator.Margin = new Thickness(0.0, 10.0, 0.0, 10.0);
                separator.Bind(Border.BackgroundProperty, new DynamicResourceExtension("BorderSoftBrush"));

                ScrollViewer scrollViewer = new ScrollViewer();
                cardGrid.Children.Add(scrollViewer);
                Grid.SetRow(scrollViewer, 2);
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                // With horizontal scrolling disabled, the content is measured to the viewport
                // width, so long text is constrained instead of scrolling sideways.
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

                StackPanel stackPanel = new StackPanel();
                scrollViewer.Content = stackPanel;
                stackPanel.Spacing = 12.0;

                ContentControl contentControl = new ContentControl();
                stackPanel.Children.Add(contentControl);
                // A binding with no path sets Content to the card's data context itself, the
                // QuickPanel object. How it looks then depends on the data templates that match
                // its type.
                contentControl.Bind(ContentControl.ContentProperty, new Binding());

                Button openButton = new Button();
                stackPanel.Children.Add(openButton);
                openButton.Classes.Add("linkrow");
                openButton.Bind(Button.CommandProperty, new Binding("PromoteCommand"));
                openButton.HorizontalAlignment = HorizontalAlignment.Stretch;
                openButton.Padding = new Thickness(8.0, 6.0, 8.0, 6.0);

                Grid openGrid = new Grid();
                openButton.Content = openGrid;
                // The text column absorbs the free width, so the arrow stays pinned to the right
                // edge of the stretched button.
                openGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");

                TextBlock openText = new TextBlock();
                openGrid.Children.Add(openText);
                Grid.SetColumn(openText, 0);
                openText.Bind(TextBlock.TextProperty, new DynamicResourceExtension("Float_OpenInMainWindow"));
                openText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));
                openText.VerticalAlignment = VerticalAlignment.Center;
                openText.TextTrimming = TextTrimming.CharacterEllipsis;

                Projektanker.Icons.Avalonia.Icon openIcon = new Projektanker.Icons.Avalonia.Icon();
                openGrid.Children.Add(openIcon);
                Grid.SetColumn(openIcon, 1);
                openIcon.Value = "fa-solid fa-arrow-right";
                openIcon.FontSize = 11.0;
                openIcon.VerticalAlignment = VerticalAlignment.Center;
                // The arrow uses the same AccentBrush as the text, so the whole row reads as a
                // single link.
                openIcon.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("AccentBrush"));

                // Navigation button
                Button button = new Button();
                root.Children.Add(button);
                button.Classes.Add("nav");
                // These classes drive the "nav" styles. They are toggled live as IsActive and
                // IsCollapsed (the sidebar's collapse, mirrored on each entry) change.
                button.BindClass("active", new Binding("IsActive"), null);
                button.BindClass("collapsed", new Binding("IsCollapsed"), null);
                button.Bind(Button.CommandProperty, new Binding("NavigateCommand"));
                button.Margin = new Thickness(0.0, 1.0, 0.0, 1.0);
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                // Label also serves as the accessible name, which still names the button when the
                // collapsed layout hides the text.
                button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
                button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

                Panel panel = new Panel();
                button.Content = panel;

                Border activeBg = new Border();
                panel.Children.Add(activeBg);
                activeBg.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SidebarItemActiveBrush"));
                // The active background appears only while IsActive is true. Panel children added
                // later draw on top, so the hover layer and the layouts cover it.
                activeBg.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));

                Border hoverBg = new Border();
                panel.Children.Add(hoverBg);
                hoverBg.Name = "HoverBg";
                nameScope.Register("HoverBg", hoverBg);
                // Only the initial brush is set here. Because the layer is named and registered,
                // styles can address it by name.
                hoverBg.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);

                // Expanded layout: rail, icon and label
                Grid expanded = new Grid();
                panel.Children.Add(expanded);
                // The grid has three columns: 3 units for the rail, the icon column and the label
                // column. The icon is 20 wide with an 18 margin, so its column is 38 wide and the
                // label text starts at 3 + 38 + 12 = 53 units from the left.
                expanded.ColumnDefinitions = new ColumnDefinitions("3,Auto,*");
                expanded.Height = 40.0;
                // This layout and the collapsed one below are both driven by IsCollapsed,
                // so exactly one is visible. Both are 40 high, so the button height does not
                // change.
                expanded.Bind(Visual.IsVisibleProperty, new Binding("!IsCollapsed"));

                Border rail = new Border();
                expanded.Children.Add(rail);
                Grid.SetColumn(rail, 0);
                rail.Width = 3.0;
                rail.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SidebarActiveRailBrush"));
                // When the entry is inactive, the rail is hidden but the column stays 3 wide, so
                // the icon and label do not shift when IsActive toggles.
                rail.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));

                Projektanker.Icons.Avalonia.Icon icon = new Projektanker.Icons.Avalonia.Icon();
                expanded.Children.Add(icon);
                Grid.SetColumn(icon, 1);
                icon.Bind(Projektanker.Icons.Avalonia.Icon.ValueProperty, new Binding("IconValue"));
                icon.FontSize = 15.0;
                icon.Width = 20.0;
                icon.Margin = new Thickness(18.0, 0.0, 0.0, 0.0);
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                icon.VerticalAlignment = VerticalAlignment.Center;

                TextBlock label = new TextBlock();
                expanded.Children.Add(label);
                Grid.SetColumn(label, 2);
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.Margin = new Thickness(12.0, 0.0, PlainEdge, 0.0);
                label.VerticalAlignment = VerticalAlignment.Center;
                label.FontSize = 13.0;

                // Collapsed layout: icon with an underline when active
                Panel collapsed = new Panel();
                panel.Children.Add(collapsed);
                collapsed.Height = 40.0;
                // This binding is the inverse of the expanded layout's, so the two layouts swap
                // places whenever IsCollapsed changes.
                collapsed.Bind(Visual.IsVisibleProperty, new Binding("IsCollapsed"));

                Projektanker.Icons.Avalonia.Icon collapsedIcon = new Projektanker.Icons.Avalonia.Icon();
                collapsed.Children.Add(collapsedIcon);
                collapsedIcon.Bind(Projektanker.Icons.Avalonia.Icon.ValueProperty, new Binding("IconValue"));
                // The collapsed icon is one unit larger than the expanded one, and it is centred
                // because no label sits beside it.
                collapsedIcon.FontSize = 16.0;
                collapsedIcon.HorizontalAlignment = HorizontalAlignment.Center;
                collapsedIcon.VerticalAlignment = VerticalAlignment.Center;

                Border underline = new Border();
                collapsed.Children.Add(underline);
                underline.Height = 2.0;
                underline.Width = 20.0;
                // Aligned to the bottom with a 3 unit margin, the 2 unit underline spans 35 to 37
                // of the 40 unit height.
                underline.Margin = new Thickness(0.0, 0.0, 0.0, 3.0);
                underline.CornerRadius = new CornerRadius(1.0, 1.0, 1.0, 1.0);
                underline.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SidebarActiveRailBrush"));
                underline.HorizontalAlignment = HorizontalAlignment.Center;
                underline.VerticalAlignment = VerticalAlignment.Bottom;
                // The underline takes the active marker's role from the rail, which belongs to the
                // hidden expanded layout.
                underline.Bind(Visual.IsVisibleProperty, new Binding("IsActive"));

                return root;
            }
        }
    }
}

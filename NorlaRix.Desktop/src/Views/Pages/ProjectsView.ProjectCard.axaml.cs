/*
 * Builds in code the visual tree for one project card on the projects page: a rounded card with a
 * coloured accent bar, an initials avatar, a title with an optional demo badge, a note and a path,
 * a wrapping row of tags, and a row of action buttons. Values come from two sources. Binding paths
 * resolve against the card's inherited DataContext, while BindResource follows resource keys, so
 * theme brushes and localised strings update when resources change. Small helpers assemble the
 * repeated shapes, and BuildProjectCard joins them and returns the outer Border.
 */
using System;
using NorlaRix.Desktop.ViewModels.Pages;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages;

public partial class ProjectsView : UserControl
{
    private partial class Templates
    {
        /// <summary>
        /// Every call creates a new tree, so no control is shared between cards. Nothing here sets
        /// DataContext, so every Binding path depends on the data context the host supplies. The
        /// service provider is only passed on to the framework panel and framework tag builders.
        /// </summary>
        public static object BuildProjectCard(IServiceProvider serviceProvider)
        {
            // Padding stays at zero so the accent bar can reach the card's left edge. The inner
            // spacing comes from the body grid's Margin instead.
            var card = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 0, 12),
                Padding = new Thickness(0)
            };
            // The card's own background and border use theme resources, so they are the same on
            // every card. Only the accent colours vary per project, through data bindings.
            BindResource(card, Border.BackgroundProperty, "SurfaceBrush");
            BindResource(card, Border.BorderBrushProperty, "BorderSoftBrush");

            // The first column is a fixed 5 units wide for the accent bar, and the second column
            // takes the remaining width for the content.
            var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("5,*") };
            card.Child = layout;

            // CornerRadius(12, 0, 0, 12) rounds only the top-left and bottom-left corners, which
            // matches the card's outer 12 radius on the left. The side that meets the content
            // stays square.
            var accentBar = new Border { CornerRadius = new CornerRadius(12, 0, 0, 12) };
            Grid.SetColumn(accentBar, 0);
            accentBar.Bind(Border.BackgroundProperty, new Binding("AccentBrush"));
            layout.Children.Add(accentBar);

            // Avatar and actions size to their content, and the details column takes what is left.
            // Long text is therefore trimmed instead of pushing the buttons out of view.
            var body = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(16, 15, 16, 15)
            };
            Grid.SetColumn(body, 1);
            layout.Children.Add(body);

            // Top alignment keeps the avatar at the top of the card when the details column grows
            // taller than 42 units.
            var avatar = new Border
            {
                Width = 42,
                Height = 42,
                CornerRadius = new CornerRadius(12),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(avatar, 0);
            avatar.Bind(Border.BackgroundProperty, new Binding("AccentSoftBrush"));
            var initials = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
            initials.Bind(TextBlock.ForegroundProperty, new Binding("AccentBrush"));
            avatar.Child = initials;
            body.Children.Add(avatar);

            var details = new StackPanel
            {
                Margin = new Thickness(13, 0, 12, 0),
                Spacing = 9,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(details, 1);
            body.Children.Add(details);

            var heading = new StackPanel { Spacing = 2 };
            details.Children.Add(heading);

            // The badge column is Auto and the title column is star-sized, so the badge keeps its
            // width and the title trims with an ellipsis when space runs short.
            var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            heading.Children.Add(titleRow);

            var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(title, 0);
            title.Classes.Add("h2");
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            titleRow.Children.Add(title);

            var demoBadge = new Border
            {
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(demoBadge, 1);
            demoBadge.Classes.Add("tag");
            // Only the badge's visibility comes from data. Its text, tooltip and colours are
            // resource lookups, so they are identical on every demo card.
            demoBadge.Bind(Visual.IsVisibleProperty, new Binding("IsDemo"));
            BindResource(demoBadge, Border.BackgroundProperty, "AccentSoftBrush");
            BindResource(demoBadge, ToolTip.TipProperty, "Demo_CardTip");
            var demoIcon = new Icon { Value = "fa-solid fa-flask" };
            BindResource(demoIcon, TemplatedControl.ForegroundProperty, "AccentBrush");
            var demoText = new TextBlock();
            BindResource(demoText, TextBlock.TextProperty, "Demo_Badge");
            BindResource(demoText, TextBlock.ForegroundProperty, "AccentBrush");
            demoBadge.Child = TagContent(demoIcon, demoText);
            titleRow.Children.Add(demoBadge);

            var note = new TextBlock
            {
                FontSize = 11.5,
                FontStyle = FontStyle.Italic,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            note.Bind(TextBlock.TextProperty, new Binding("Note"));
            // When HasNote is false, the note is hidden and takes no space in the heading stack.
            note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
            // Here "AccentBrush" is a resource key, not the per-project binding of the same name
            // used for the avatar and language tag.
            BindResource(note, TextBlock.ForegroundProperty, "AccentBrush");
            heading.Children.Add(note);

            var path = new TextBlock
            {
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            path.Classes.Add("muted");
            path.Classes.Add("mono");
            path.Bind(TextBlock.TextProperty, new Binding("Path"));
            heading.Children.Add(path);

            // Tags flow onto further lines when the details column is too narrow to hold them all
            // in one row.
            var tags = new WrapPanel();
            details.Children.Add(tags);

            var languageTag = new Border();
            languageTag.Classes.Add("tag");
            languageTag.Bind(Border.BackgroundProperty, new Binding("AccentSoftBrush"));
            languageTag.Bind(Visual.IsVisibleProperty, new Binding("HasLanguage"));
            var languageIcon = new Icon { Value = "fa-solid fa-code" };
            languageIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("AccentBrush"));
            var languageText = new TextBlock();
            languageText.Bind(TextBlock.TextProperty, new Binding("LanguageName"));
            languageText.Bind(TextBlock.ForegroundProperty, new Binding("AccentBrush"));
            languageTag.Child = TagContent(languageIcon, languageText);
            tags.Children.Add(languageTag);

            // The frameworks list sits inside the WrapPanel as a single child, and its own items
            // panel arranges the individual tags. The item template ignores both of its arguments
            // and builds a new tag for each item, which then takes that item as its data context.
            var frameworks = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildFrameworksPanel(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildFrameworkTag(serviceProvider))
            };
            // Only the VisibleFrameworks subset is listed. The remaining count and names surface
            // through the more-tag further down.
            frameworks.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleFrameworks"));
            tags.Children.Add(frameworks);

            // Each surface tag is shown only when its flag is true. The arguments are the
            // visibility path, background key, icon, text key and foreground key. For example, API
            // server tags use the success brushes and CLI tags use the muted ones.
            tags.Children.Add(SurfaceTag("HasDesktopUi", "AccentSoftBrush", "fa-solid fa-desktop", "Surface_DesktopUi", "AccentBrush"));
            tags.Children.Add(SurfaceTag("HasWebUi", "AccentSoftBrush", "fa-solid fa-window-maximize", "Surface_WebUi", "AccentBrush"));
            tags.Children.Add(SurfaceTag("HasApiServer", "SuccessSoftBrush", "fa-solid fa-plug", "Surface_ApiServer", "SuccessBrush"));
            tags.Children.Add(SurfaceTag("HasApiClient", "InfoSoftBrush", "fa-solid fa-cloud-arrow-up", "Surface_ApiClient", "InfoBrush"));
            tags.Children.Add(SurfaceTag("HasDatabase", "WarningSoftBrush", "fa-solid fa-database", "Surface_Database", "WarningBrush"));
            tags.Children.Add(SurfaceTag("HasCli", "SurfaceMutedBrush", "fa-solid fa-terminal", "Surface_Cli", "TextSecondaryBrush"));

            // This tag is shown only when HasHiddenFrameworks is true. Its label and tooltip come
            // from data, while its colours come from the TagMore resources.
            var moreTag = new Border { BorderThickness = new Thickness(1) };
            moreTag.Classes.Add("tag");
            moreTag.Bind(Visual.IsVisibleProperty, new Binding("HasHiddenFrameworks"));
            BindResource(moreTag, Border.BackgroundProperty, "TagMoreSoftBrush");
            BindResource(moreTag, Border.BorderBrushProperty, "TagMoreBrush");
            moreTag.Bind(ToolTip.TipProperty, new Binding("HiddenFrameworkTip"));
            var moreText = new TextBlock();
            moreText.Classes.Add("mono");
            moreText.Bind(TextBlock.TextProperty, new Binding("HiddenFrameworkLabel"));
            BindResource(moreText, TextBlock.ForegroundProperty, "TagMoreBrush");
            moreTag.Child = moreText;
            tags.Children.Add(moreTag);

            // The action buttons sit in the body's third column, aligned to the top next to the
            // avatar.
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(actions, 2);
            body.Children.Add(actions);

            var openButton = new Button
            {
                Padding = new Thickness(13, 7, 13, 7),
                VerticalAlignment = VerticalAlignment.Center,
                Content = ButtonContent("fa-solid fa-arrow-right-to-bracket", "Card_Open")
            };
            openButton.Classes.Add("primary");
            openButton.Bind(Button.CommandProperty, new Binding("OpenCommand"));
            // The Open button's visibility follows IsOpenable, and the "use this" button below
            // follows IsLocked. Each button's command comes from the data context.
            openButton.Bind(Visual.IsVisibleProperty, new Binding("IsOpenable"));
            actions.Children.Add(openButton);

            var useButton = new Button
            {
                Padding = new Thickness(13, 7, 13, 7),
                VerticalAlignment = VerticalAlignment.Center,
                Content = ButtonContent("fa-solid fa-lock-open", "Card_UseThis")
            };
            useButton.Classes.Add("primary");
            useButton.Bind(Button.CommandProperty, new Binding("UseThisProjectCommand"));
            useButton.Bind(Visual.IsVisibleProperty, new Binding("IsLocked"));
            useButton.Bind(ToolTip.TipProperty, new Binding("UseThisTip"));
            actions.Children.Add(useButton);

            // The icon-only actions each pair a command with its own visibility flag and a
            // localised tooltip. The remove button uses the muted brush instead of the secondary
            // one.
            actions.Children.Add(IconButton("RevealCommand", "CanReveal", "Action_Reveal", "fa-solid fa-folder-open", "TextSecondaryBrush"));
            actions.Children.Add(IconButton("OpenTerminalCommand", "CanOpenTerminal", "Action_OpenTerminal", "fa-solid fa-terminal", "TextSecondaryBrush"));
            actions.Children.Add(IconButton("RemoveCommand", "CanRemove", "Card_Remove", "fa-solid fa-trash-can", "TextMutedBrush"));

            return card;
        }

        /// <summary>
        /// GetResourceObservable looks the key up through the control's resource scope and pushes a
        /// new value whenever that resource changes. The bound property therefore tracks theme and
        /// language switches without any rebuild.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            control.Bind(property, control.GetResourceObservable(key));
        }

        /// <summary>
        /// This helper lays out an icon followed by a label, horizontally with a spacing of 5. The
        /// demo badge, the language tag and every surface tag share it.
        /// </summary>
        private static StackPanel TagContent(Icon icon, TextBlock label)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            panel.Children.Add(icon);
            panel.Children.Add(label);
            return panel;
        }

        /// <summary>
        /// The same foreground key colours both the icon and the label, so the two always match.
        /// The tag's text is a resource key, not a data path.
        /// </summary>
        private static Border SurfaceTag(string visiblePath, string backgroundKey, string iconValue, string textKey, string foregroundKey)
        {
            var tag = new Border();
            tag.Classes.Add("tag");
            BindResource(tag, Border.BackgroundProperty, backgroundKey);
            tag.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            var icon = new Icon { Value = iconValue };
            BindResource(icon, TemplatedControl.ForegroundProperty, foregroundKey);
            var label = new TextBlock();
            BindResource(label, TextBlock.TextProperty, textKey);
            BindResource(label, TextBlock.ForegroundProperty, foregroundKey);
            tag.Child = TagContent(icon, label);
            return tag;
        }

        /// <summary>
        /// The icon is fixed at size 11 and gets no brush here, which leaves its colour to the
        /// button's styling. The label is a localised resource looked up by textKey.
        /// </summary>
        private static StackPanel ButtonContent(string iconValue, string textKey)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            panel.Children.Add(new Icon { Value = iconValue, FontSize = 11 });
            var label = new TextBlock();
            BindResource(label, TextBlock.TextProperty, textKey);
            panel.Children.Add(label);
            return panel;
        }

        /// <summary>
        /// Only an icon is shown on the button, so the tooltip key supplies its text. Its command
        /// and visibility both come from data paths.
        /// </summary>
        private static Button IconButton(string commandPath, string visiblePath, string tipKey, string iconValue, string iconBrushKey)
        {
            var button = new Button { Padding = new Thickness(8) };
            button.Classes.Add("icon");
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            button.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            BindResource(button, ToolTip.TipProperty, tipKey);
            var icon = new Icon { Value = iconValue, FontSize = 12 };
            BindResource(icon, TemplatedControl.ForegroundProperty, iconBrushKey);
            button.Content = icon;
            return button;
        }
    }
}

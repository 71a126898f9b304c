/*
 * Renders each ProjectCardViewModel under this control as a project card built entirely in code
 * rather than in XAML. The constructor loads the paired markup and registers a data template whose
 * factory ignores its arguments and calls BuildProjectCard, so every item gets a fresh tree whose
 * DataContext is that view model. The card is a bordered grid with a narrow accent stripe beside a
 * body holding a header (avatar, text lines, action buttons) and a footer of chips. Every dynamic
 * value goes through one of two helpers: BindPath reads a property of the view model, and
 * BindResource follows a resource key looked up from the control.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.Dashboard;

/// <summary>Code-behind for <see cref="ProjectsAndRecentGrid"/>.</summary>
public partial class ProjectsAndRecentGrid : UserControl
{
    /// <summary>Initializes a new instance of the <see cref="ProjectsAndRecentGrid"/> class.</summary>
    public ProjectsAndRecentGrid()
    {
        AvaloniaXamlLoader.Load(this);
        // Both card lists draw their projects with the card built below.
        DataTemplates.Add(new FuncDataTemplate<ViewModels.ProjectCardViewModel>((_, _) => BuildProjectCard()));
    }

    /// <summary>Builds the card shown for a single project entry.</summary>
    private static Control BuildProjectCard()
    {
        // Zero padding lets the stripe sit flush against the card's left edge, and the bottom
        // margin of 16 spaces cards that are stacked one after another.
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 0, 16),
            Padding = new Thickness(0),
        };
        BindResource(card, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(card, Border.BorderBrushProperty, "BorderSoftBrush");

        // Column 0 is a fixed 5 units wide for the stripe, and the star column gives the body the
        // rest of the card's width.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("5,*") };
        card.Child = layout;

        // Only the left corners are rounded, with the same radius of 12 as the card, so the stripe
        // follows the card's curved left edge.
        var stripe = new Border { CornerRadius = new CornerRadius(12, 0, 0, 12) };
        Grid.SetColumn(stripe, 0);
        // Here AccentBrush is a view-model path, so each project supplies its own color. The same
        // names are used elsewhere as theme resource keys through BindResource, and the helper
        // chosen decides which source is read.
        BindPath(stripe, Border.BackgroundProperty, "AccentBrush");
        layout.Children.Add(stripe);

        var body = new StackPanel { Spacing = 13, Margin = new Thickness(16, 15, 16, 15) };
        Grid.SetColumn(body, 1);
        layout.Children.Add(body);

        // The avatar and the action buttons keep their natural widths, while the middle star
        // column takes whatever is left. A long name is therefore trimmed instead of pushing the
        // buttons out of the card.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        body.Children.Add(header);

        var avatar = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(12),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(avatar, 0);
        BindPath(avatar, Border.BackgroundProperty, "AccentSoftBrush");
        var initials = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindPath(initials, TextBlock.TextProperty, "Initials");
        BindPath(initials, TextBlock.ForegroundProperty, "AccentBrush");
        avatar.Child = initials;
        header.Children.Add(avatar);

        var info = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(13, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(info, 1);
        header.Children.Add(info);

        // The title takes the leftover width and is trimmed with an ellipsis, while the demo tag
        // in the Auto column always keeps its full size.
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        info.Children.Add(titleRow);

        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(title, 0);
        BindPath(title, TextBlock.TextProperty, "Name");
        title.Classes.Add("h2");
        titleRow.Children.Add(title);

        var demoTag = new Border
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(demoTag, 1);
        demoTag.Classes.Add("tag");
        // Only the tag's visibility comes from the view model. Its background, tooltip and label
        // are resource lookups, so they are the same for every demo project.
        BindPath(demoTag, Visual.IsVisibleProperty, "IsDemo");
        BindResource(demoTag, Border.BackgroundProperty, "AccentSoftBrush");
        BindResource(demoTag, ToolTip.TipProperty, "Demo_CardTip");
        var demoContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var flask = new Icon { Value = "fa-solid fa-flask" };
        BindResource(flask, Icon.ForegroundProperty, "AccentBrush");
        demoContent.Children.Add(flask);
        var demoText = new TextBlock();
        BindResource(demoText, TextBlock.TextProperty, "Demo_Badge");
        BindResource(demoText, TextBlock.ForegroundProperty, "AccentBrush");
        demoContent.Children.Add(demoText);
        demoTag.Child = demoContent;
        titleRow.Children.Add(demoTag);

        var note = new TextBlock
        {
            FontSize = 11.5,
            FontStyle = FontStyle.Italic,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        BindPath(note, TextBlock.TextProperty, "Note");
        // A StackPanel gives no space to children whose IsVisible is false. When HasNote is false,
        // the path line therefore moves up directly under the title row.
        BindPath(note, Visual.IsVisibleProperty, "HasNote");
        BindResource(note, TextBlock.ForegroundProperty, "AccentBrush");
        info.Children.Add(note);

        var path = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        BindPath(path, TextBlock.TextProperty, "Path");
        path.Classes.Add("muted");
        path.Classes.Add("mono");
        info.Children.Add(path);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(actions, 2);
        header.Children.Add(actions);

        // The Open and use-this buttons are shown by separate view-model flags, IsOpenable and
        // IsLocked. Which primary action appears, or whether both appear, depends only on those
        // two values.
        var openButton = CreatePrimaryButton("OpenCommand", "IsOpenable", "fa-solid fa-arrow-right-to-bracket", "Card_Open");
        actions.Children.Add(openButton);

        var useButton = CreatePrimaryButton("UseThisProjectCommand", "IsLocked", "fa-solid fa-lock-open", "Card_UseThis");
        // Unlike the icon buttons, whose tooltips are resource keys, this tooltip text comes from
        // the view model, so it can differ from one project to another.
        BindPath(useButton, ToolTip.TipProperty, "UseThisTip");
        actions.Children.Add(useButton);

        // Each icon button is hidden, not disabled, when its Can… flag is false. Remove uses the
        // muted brush to set it apart from the other two.
        actions.Children.Add(CreateIconButton("RevealCommand", "CanReveal", "Action_Reveal", "fa-solid fa-folder-open", "TextSecondaryBrush"));
        actions.Children.Add(CreateIconButton("OpenTerminalCommand", "CanOpenTerminal", "Action_OpenTerminal", "fa-solid fa-terminal", "TextSecondaryBrush"));
        actions.Children.Add(CreateIconButton("RemoveCommand", "CanRemove", "Card_Remove", "fa-solid fa-trash-can", "TextMutedBrush"));

        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        body.Children.Add(footer);

        var languageChip = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(9, 3, 9, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindPath(languageChip, Border.BackgroundProperty, "AccentSoftBrush");
        // When HasLanguage is false, the chip takes no space and the footer starts with the time
        // chip.
        BindPath(languageChip, Visual.IsVisibleProperty, "HasLanguage");
        var language = new TextBlock { FontSize = 10.5, FontWeight = FontWeight.SemiBold };
        BindPath(language, TextBlock.TextProperty, "LanguageName");
        BindPath(language, TextBlock.ForegroundProperty, "AccentBrush");
        languageChip.Child = language;
        footer.Children.Add(languageChip);

        // The time chip's border look comes entirely from the "time-chip" style class; only its
        // contents are set here.
        var timeChip = new Border();
        timeChip.Classes.Add("time-chip");
        var timeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var clock = new Icon
        {
            Value = "fa-regular fa-clock",
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(clock, Icon.ForegroundProperty, "AccentBrush");
        timeContent.Children.Add(clock);
        var lastOpened = new TextBlock { FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
        BindPath(lastOpened, TextBlock.TextProperty, "LastIndexedShort");
        lastOpened.Classes.Add("mono");
        BindResource(lastOpened, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        timeContent.Children.Add(lastOpened);
        timeChip.Child = timeContent;
        footer.Children.Add(timeChip);

        return card;
    }

    /// <summary>
    /// The command and visibility arguments are view-model property paths, iconValue is an icon
    /// name, and textKey is a resource key. For example, the call
    /// CreatePrimaryButton("OpenCommand", "IsOpenable", …, "Card_Open") binds Command to
    /// OpenCommand, binds IsVisible to IsOpenable, and labels the button with the Card_Open
    /// resource.
    /// </summary>
    private static Button CreatePrimaryButton(string command, string visibility, string iconValue, string textKey)
    {
        var button = new Button
        {
            Padding = new Thickness(13, 7, 13, 7),
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Classes.Add("primary");
        BindPath(button, Button.CommandProperty, command);
        // The property named by the visibility path drives IsVisible, so it has to produce a
        // boolean.
        BindPath(button, Visual.IsVisibleProperty, visibility);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        content.Children.Add(new Icon { Value = iconValue, FontSize = 11 });
        var text = new TextBlock();
        BindResource(text, TextBlock.TextProperty, textKey);
        content.Children.Add(text);
        button.Content = content;
        return button;
    }

    /// <summary>
    /// The argument order differs from CreatePrimaryButton: the tooltip key comes before the icon
    /// name, and the last argument is a resource key for the icon's brush.
    /// </summary>
    private static Button CreateIconButton(string command, string visibility, string tipKey, string iconValue, string brushKey)
    {
        var button = new Button { Padding = new Thickness(8) };
        button.Classes.Add("icon");
        BindPath(button, Button.CommandProperty, command);
        BindPath(button, Visual.IsVisibleProperty, visibility);
        BindResource(button, ToolTip.TipProperty, tipKey);

        var icon = new Icon { Value = iconValue, FontSize = 12 };
        BindResource(icon, Icon.ForegroundProperty, brushKey);
        button.Content = icon;
        return button;
    }

    /// <summary>
    /// The binding has a path but no explicit source, so it resolves against the control's
    /// DataContext, which inside the card is the project view model.
    /// </summary>
    private static void BindPath(Control control, AvaloniaProperty property, string path) =>
        control.Bind(property, new Binding(path));

    /// <summary>
    /// The observable follows the resource key as seen from this control's place in the tree. The
    /// bound value therefore changes whenever the resources visible to the control change, such as
    /// after a theme switch.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}

/*
 * Builds the settings page in code instead of markup: a left-aligned, scrollable stack of cards
 * for the terminal, appearance, indexing, layout, demo project, editors, updates, storage and
 * system details. InitializeComponent calls the per-card builders in display order, and each
 * builder composes small static helpers such as Card, ToggleRow, InfoRow and ValueText. Every text
 * and brush comes from a dynamic resource looked up by string key, and every piece of state comes
 * from a binding by string path against the inherited DataContext. Because of this, a misspelled
 * key or path is not caught by the compiler and only shows up at runtime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Core.Models;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the whole tree first. The attach handler then uses a
    /// null-conditional cast, so a DataContext that is not a SettingsViewModel, or one that is not
    /// set yet, is silently skipped.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
        // The storage card measures the index cache each time the page is shown.
        AttachedToVisualTree += (_, _) => (DataContext as ViewModels.Pages.SettingsViewModel)?.RefreshStorage();
    }

    /// <summary>One shell in the terminal picker: its glyph and name.</summary>
    private static Control BuildShellItem()
    {
        // The glyph binding has no source, so it resolves against the InstalledShell that the
        // ComboBox template receives as its DataContext.
        var icon = new Icon { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(Icon.ValueProperty, new Binding(nameof(InstalledShell.IconGlyph)));
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { icon, WithBinding(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, TextBlock.TextProperty, nameof(InstalledShell.DisplayName)) }
        };
    }

    /// <summary>One detected editor: its name, and where its program is.</summary>
    private static Control BuildEditorItem()
    {
        // The name column is 180 wide, the same as InfoRow's label column, so editor names line up
        // with the other labelled rows. The path takes the remaining width.
        var name = ValueText(nameof(InstalledEditor.Name), mono: false);
        var path = ValueText(nameof(InstalledEditor.ExecutablePath), mono: true);
        path.Classes.Add("muted");
        // Without this call the path would stay in column 0 and overlap the name.
        Grid.SetColumn(path, 1);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("180,*"), Children = { name, path } };
    }

    /// <summary>
    /// The root is capped at 760 wide and pinned left, so on a wide window the cards stop growing
    /// instead of stretching. Cards appear in the order they are added below.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new StackPanel
        {
            Margin = new Thickness(32, 28),
            Spacing = 18,
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        root.Children.Add(new StackPanel
        {
            Spacing = 3,
            Children =
            {
                ResourceText("Settings_Title", "h1"),
                ResourceText("Settings_Subtitle", "muted")
            }
        });

        root.Children.Add(BuildTerminalCard());
        root.Children.Add(BuildAppearanceCard());
        root.Children.Add(Card(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                ResourceText("Settings_Indexing", "label"),
                ToggleRow("Settings_AutoReindex", "Settings_AutoReindex_Hint", "IsAutoReindex")
            }
        }));
        root.Children.Add(Card(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                ResourceText("Settings_Layout", "label"),
                ToggleRow("Settings_ProjectHeader", "Settings_ProjectHeader_Hint", "IsProjectHeaderVisible")
            }
        }));
        root.Children.Add(Card(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                ResourceText("Settings_DemoSection", "label"),
                ToggleRow("Settings_DemoProject", "Settings_DemoProject_Hint", "IsDemoProjectVisible")
            }
        }));
        root.Children.Add(BuildEditorsCard());
        root.Children.Add(BuildUpdatesCard());
        root.Children.Add(BuildStorageCard());
        root.Children.Add(BuildSystemCard());

        Content = new ScrollViewer { Content = root };
        NameScope.SetNameScope(this, new NameScope());
    }

    /// <summary>
    /// The whole card is hidden when IsTerminalSupported is false, so neither the shell picker nor
    /// the font size control is shown.
    /// </summary>
    private Border BuildTerminalCard()
    {
        var shellLabels = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                SecondaryText("Settings_TerminalShell"),
                HintText("Settings_TerminalShellHint")
            }
        };
        Grid.SetColumn(shellLabels, 0);

        // The template ignores its arguments and builds a fresh row per item. The row's bindings
        // then resolve against that item.
        var shellPicker = new ComboBox
        {
            MinWidth = 190,
            VerticalAlignment = VerticalAlignment.Center,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildShellItem())
        };
        Grid.SetColumn(shellPicker, 1);
        WithBinding(shellPicker, ItemsControl.ItemsSourceProperty, "Shells");
        // Selection is kept as an index into Shells, so SelectedShellIndex is only meaningful
        // while it follows the order of the Shells collection.
        WithBinding(shellPicker, ComboBox.SelectedIndexProperty, "SelectedShellIndex", BindingMode.TwoWay);

        var fontSizeLabel = SecondaryText("Settings_TerminalFontSize");
        fontSizeLabel.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(fontSizeLabel, 0);

        // Snapping to ticks of 1 between 8 and 24 keeps the bound size a whole number. For
        // example, a drag that lands on 13.4 is written back as 13.
        var fontSizeSlider = new Slider
        {
            Width = 150,
            Minimum = 8,
            Maximum = 24,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center
        };
        WithBinding(fontSizeSlider, Slider.ValueProperty, "TerminalFontSize", BindingMode.TwoWay);

        var fontSizeValue = new TextBlock { MinWidth = 24, VerticalAlignment = VerticalAlignment.Center };
        fontSizeValue.Classes.Add("mono");
        // Shows the same TerminalFontSize one-way beside the slider. MinWidth 24 keeps the slider
        // from shifting when the value goes from one digit to two.
        WithBinding(fontSizeValue, TextBlock.TextProperty, "TerminalFontSize");

        var fontSizeEditor = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { fontSizeSlider, fontSizeValue }
        };
        Grid.SetColumn(fontSizeEditor, 1);

        var card = Card(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                ResourceText("Settings_TerminalSection", "label"),
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { shellLabels, shellPicker } },
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { fontSizeLabel, fontSizeEditor } }
            }
        });
        // WithBinding returns the card it was given, so the bound card is what gets returned here.
        return WithBinding(card, IsVisibleProperty, "IsTerminalSupported");
    }

    private static Border BuildAppearanceCard()
    {
        // Each segment marks itself active from its own boolean and runs its own command. Which
        // segment is highlighted therefore depends entirely on the view model keeping the two
        // booleans consistent.
        var languageSelector = Segmented(
            SegmentButton("EN", "IsEnglish", "UseEnglishCommand"),
            SegmentButton("FR", "IsFrench", "UseFrenchCommand"));

        var themeSelector = Segmented(
            SegmentButton(IconLabel("fa-solid fa-moon", 7, "Theme_Dark"), "IsDark", "UseDarkCommand"),
            SegmentButton(IconLabel("fa-solid fa-sun", 7, "Theme_Light"), "IsLight", "UseLightCommand"));

        // A one-pixel rectangle filled from DividerBrush acts as the line between the language and
        // theme rows.
        var divider = WithResource(new Rectangle { Height = 1 }, Shape.FillProperty, "DividerBrush");

        return Card(new StackPanel
        {
            Spacing = 18,
            Children =
            {
                ResourceText("Settings_Appearance", "label"),
                SegmentedRow("Settings_Language", languageSelector),
                divider,
                SegmentedRow("Settings_Theme", themeSelector)
            }
        });
    }

    /// <summary>
    /// The list and the fallback text use opposite bindings on HasEditors, so exactly one of them
    /// is visible at a time.
    /// </summary>
    private Border BuildEditorsCard()
    {
        var editors = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<InstalledEditor>((_, _) => BuildEditorItem())
        };
        WithBinding(editors, ItemsControl.ItemsSourceProperty, "Editors");
        WithBinding(editors, IsVisibleProperty, "HasEditors");

        var none = ResourceText("Settings_Editors_None", "muted");
        // The leading "!" negates the bound boolean, which shows this text only when there are no
        // editors.
        WithBinding(none, IsVisibleProperty, "!HasEditors");

        return Card(new StackPanel
        {
            Spacing = 14,
            Children =
            {
                ResourceText("Settings_Editors", "label"),
                editors,
                none
            }
        });
    }

    private static Border BuildUpdatesCard()
    {
        var checkButton = new Button { Content = IconLabel("fa-solid fa-arrows-rotate", 6, "Settings_Update_Check") };
        checkButton.Classes.Add("ghost");
        WithBinding(checkButton, Button.CommandProperty, "CheckForUpdatesCommand");
        // Disabling the button while a check runs prevents a second check from being started on
        // top of the first.
        WithBinding(checkButton, IsEnabledProperty, "!IsCheckingForUpdates");

        // The "spin" class and the accent brush come from styles and resources outside this view.
        // This code only sets the glyph and size.
        var spinner = new Icon { Value = "fa-solid fa-circle-notch", FontSize = 11 };
        spinner.Classes.Add("spin");
        WithResource(spinner, TemplatedControl.ForegroundProperty, "AccentBrush");

        var checkingIndicator = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { spinner, ResourceText("Settings_Update_Checking", "muted") }
        };
        // The spinner and its caption show only while IsCheckingForUpdates is true, which is the
        // same flag that disables the check button.
        WithBinding(checkingIndicator, IsVisibleProperty, "IsCheckingForUpdates");

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        status.Classes.Add("muted");
        WithBinding(status, TextBlock.TextProperty, "UpdateStatus");
        // The status line is hidden when UpdateStatus is null or empty, so no blank gap is left
        // before a check has reported anything.
        WithBinding(status, IsVisibleProperty, "UpdateStatus", converter: StringConverters.IsNotNullOrEmpty);

        var infoIcon = new Icon
        {
            Value = "fa-solid fa-circle-info",
            FontSize = 12,
            Margin = new Thickness(0, 2, 10, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(infoIcon, 0);

        var outsideText = WithResource(new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 }, TextBlock.TextProperty, "Settings_Update_OutsideWindow");
        Grid.SetColumn(outsideText, 1);

        // The icon sits in an Auto column aligned to the top, so it stays beside the first line
        // when the notice text wraps.
        var outsideNotice = new Border
        {
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Children = { infoIcon, outsideText } }
        };
        outsideNotice.Classes.Add("notice");
        outsideNotice.Classes.Add("external");
        // This notice is independent of HasOffer. It shows whenever OfferIsOutsideUpdateWindow is
        // true.
        WithBinding(outsideNotice, IsVisibleProperty, "OfferIsOutsideUpdateWindow");

        var installButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = IconLabel("fa-solid fa-download", 6, "Settings_Update_Install")
        };
        installButton.Classes.Add("primary");
        WithBinding(installButton, Button.CommandProperty, "InstallUpdateCommand");
        WithBinding(installButton, IsVisibleProperty, "HasOffer");
        // The install button can be visible because of an earlier offer, but it stays disabled
        // while a new check is running.
        WithBinding(installButton, IsEnabledProperty, "!IsCheckingForUpdates");

        var updatePanel = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { checkButton, checkingIndicator } },
                status,
                outsideNotice,
                installButton
            }
        };
        // Hiding this panel removes every update control, but the version row above stays visible.
        WithBinding(updatePanel, IsVisibleProperty, "CanCheckForUpdates");

        return Card(new StackPanel
        {
            Spacing = 12,
            Children =
            {
                ResourceText("Settings_Updates", "label"),
                InfoRow("Settings_Update_Version", ValueText("AppVersion", true)),
                updatePanel
            }
        });
    }

    private static Border BuildStorageCard()
    {
        var summary = new TextBlock();
        summary.Classes.Add("muted");
        WithBinding(summary, TextBlock.TextProperty, "StorageSummary");
        // Each storage line is hidden while its text is null or empty. The summary is refreshed
        // from the constructor's attach handler.
        WithBinding(summary, IsVisibleProperty, "StorageSummary", converter: StringConverters.IsNotNullOrEmpty);

        var cleanResult = ValueText("StorageReclaimable", false);
        WithBinding(cleanResult, IsVisibleProperty, "StorageReclaimable", converter: StringConverters.IsNotNullOrEmpty);

        var cleanButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            Content = IconLabel("fa-solid fa-broom", 7, "Settings_Storage_Clean_Btn")
        };
        WithBinding(cleanButton, Button.CommandProperty, "CleanUpStorageCommand");
        // Disabled while IsSweeping is true, so a cleanup cannot be started again before the
        // current one finishes.
        WithBinding(cleanButton, IsEnabledProperty, "!IsSweeping");

        var note = HintText("Settings_Storage_Note");
        // A fixed line height of 17 for the wrapped note, set on top of the 11.5 size that
        // HintText gives it.
        note.LineHeight = 17;

        return Card(new StackPanel
        {
            Spacing = 12,
            Children =
            {
                ResourceText("Settings_Storage", "label"),
                summary,
                cleanResult,
                cleanButton,
                new Grid { ColumnDefinitions = new ColumnDefinitions("*"), Children = { note } }
            }
        });
    }

    private static Border BuildSystemCard()
    {
        var osValue = ValueText("OsDescription", false);
        osValue.Margin = new Thickness(0, 0, 0, 8);
        // The cast relies on InfoRow adding the label before the value. Giving both the label and
        // the value an 8 bottom margin adds space below the OS row only.
        var osRow = InfoRow("Settings_Os", osValue);
        ((TextBlock)osRow.Children[0]).Margin = new Thickness(0, 0, 0, 8);

        return Card(new StackPanel
        {
            Spacing = 12,
            Children =
            {
                ResourceText("Settings_System", "label"),
                osRow,
                InfoRow("Settings_Arch", ValueText("Architecture", true)),
                InfoRow("Settings_Runtime", ValueText("RuntimeVersion", true))
            }
        });
    }

    /// <summary>
    /// Every card is a padded Border with the "statcard" class. Its look comes from that style, not
    /// from this method.
    /// </summary>
    private static Border Card(StackPanel body)
    {
        var card = new Border { Padding = new Thickness(20), Child = body };
        card.Classes.Add("statcard");
        return card;
    }

    /// <summary>
    /// The labels take the star column and the switch takes Auto, so long hints wrap instead of
    /// pushing the switch off the row. The binding is two-way, so flipping the switch writes back
    /// to path.
    /// </summary>
    private static Grid ToggleRow(string titleKey, string hintKey, string path)
    {
        var labels = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { SecondaryText(titleKey), HintText(hintKey) }
        };
        Grid.SetColumn(labels, 0);

        // Empty On and Off content leaves only the switch itself, with no state text beside it.
        var toggle = new ToggleSwitch { OnContent = "", OffContent = "", VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(toggle, 1);
        WithBinding(toggle, ToggleSwitch.IsCheckedProperty, path, BindingMode.TwoWay);

        return new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { labels, toggle } };
    }

    private static Grid SegmentedRow(string labelKey, Border selector)
    {
        var label = SecondaryText(labelKey);
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(label, 0);
        // The caller's selector is moved into column 1 here, so it must not already be inside
        // another panel.
        Grid.SetColumn(selector, 1);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { label, selector } };
    }

    /// <summary>
    /// The buttons are laid out in the order they are passed, two pixels apart, inside a rounded,
    /// bordered strip.
    /// </summary>
    private static Border Segmented(params Control[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        panel.Children.AddRange(buttons);

        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(3),
            BorderThickness = new Thickness(1),
            Child = panel
        };
        WithResource(border, Border.BackgroundProperty, "SurfaceMutedBrush");
        WithResource(border, Border.BorderBrushProperty, "BorderSoftBrush");
        return border;
    }

    /// <summary>
    /// content can be a plain string such as "EN" or a built control such as an IconLabel. The
    /// "active" class is added or removed as the activePath boolean changes.
    /// </summary>
    private static Button SegmentButton(object content, string activePath, string commandPath)
    {
        var button = new Button { Content = content };
        button.Classes.Add("lang");
        button.BindClass("active", new Binding(activePath), null);
        return WithBinding(button, Button.CommandProperty, commandPath);
    }

    /// <summary>
    /// spacing sets the gap between the glyph and its text. Callers use 6 or 7 depending on the
    /// button.
    /// </summary>
    private static StackPanel IconLabel(string icon, double spacing, string textKey)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = spacing,
            Children =
            {
                new Icon { Value = icon, FontSize = 11 },
                ResourceText(textKey)
            }
        };
    }

    /// <summary>
    /// The label column is fixed at 180, which keeps the values of consecutive info rows aligned.
    /// </summary>
    private static Grid InfoRow(string labelKey, TextBlock value)
    {
        var label = ResourceText(labelKey, "muted");
        Grid.SetColumn(label, 0);
        Grid.SetColumn(value, 1);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("180,*"), Children = { label, value } };
    }

    /// <summary>
    /// Values always use TextPrimaryBrush. mono only adds the "mono" class, for values like paths,
    /// versions and architecture.
    /// </summary>
    private static TextBlock ValueText(string path, bool mono)
    {
        var text = new TextBlock();
        WithBinding(text, TextBlock.TextProperty, path);
        if (mono)
            text.Classes.Add("mono");
        return WithResource(text, TextBlock.ForegroundProperty, "TextPrimaryBrush");
    }

    private static TextBlock ResourceText(string key, string? styleClass = null)
    {
        // The text comes from a dynamic resource, not a literal, so key must name a string
        // resource.
        var text = WithResource(new TextBlock(), TextBlock.TextProperty, key);
        if (styleClass != null)
            text.Classes.Add(styleClass);
        return text;
    }

    private static TextBlock SecondaryText(string key)
    {
        // Starts from the plain resource text and only overrides its foreground with
        // TextSecondaryBrush.
        return WithResource(ResourceText(key), TextBlock.ForegroundProperty, "TextSecondaryBrush");
    }

    private static TextBlock HintText(string key)
    {
        // Hints are muted, wrap, and are set slightly smaller than body text at 11.5.
        var text = ResourceText(key, "muted");
        text.FontSize = 11.5;
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    private static T WithResource<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        // A dynamic resource binding re-reads key whenever the resource is replaced, for example
        // when the active dictionary changes, so the property follows without being rebuilt.
        target.Bind(property, new DynamicResourceExtension(key));
        return target;
    }

    private static T WithBinding<T>(T target, AvaloniaProperty property, string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null) where T : AvaloniaObject
    {
        // With BindingMode.Default the property's own default mode applies. A null converter
        // passes the source value through unchanged.
        target.Bind(property, new Binding(path) { Mode = mode, Converter = converter });
        return target;
    }
}

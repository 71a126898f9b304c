/*
 * Builds the improve-checks page entirely in code: a three-row grid holding a header, a category
 * bar and a body, where the body layers intro, running, error and results views in one cell. Each
 * view's visibility comes from a flag or string on the DataContext (ShowIntro, IsRunning,
 * HasError, HasResults and others), so the view model decides what shows and the view keeps no
 * state of its own. Data bindings are plain path strings resolved against whatever DataContext the
 * control inherits, and most text and brushes come from resource keys through
 * GetResourceObservable, so they follow resource changes. The helpers at the end are the only
 * places bindings are created.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorlaRix.Core.Advice;
using NorlaRix.Desktop.Controls;
using NorlaRix.Desktop.ViewModels.Pages;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class ImproveChecksView : UserControl
{
    /// <summary>
    /// Builds and installs the whole visual tree when the control is constructed.
    /// </summary>
    public ImproveChecksView()
    {
        InitializeLayout();
    }

    private void InitializeLayout()
    {
        // The header and category bar size to their content, and the star row gives the body
        // whatever height is left. This bounded height is what lets the results ScrollViewer
        // actually scroll instead of growing past the window.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        BindResource(root, Panel.BackgroundProperty, "AppBackgroundBrush");

        var header = BuildHeader();
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var categoryBar = BuildCategoryBar();
        Grid.SetRow(categoryBar, 1);
        root.Children.Add(categoryBar);

        var body = BuildBody();
        Grid.SetRow(body, 2);
        root.Children.Add(body);

        // Assigning Content replaces whatever the control held before with the freshly built grid.
        Content = root;
    }

    /// <summary>
    /// The header is a two-column grid. The star column holds the title, subtitle and project path
    /// and takes the spare width. The Auto column on the right holds the action chips at their
    /// natural size.
    /// </summary>
    private static Control BuildHeader()
    {
        var header = new Border
        {
            Padding = new Thickness(26, 20, 26, 14),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        BindResource(header, Border.BorderBrushProperty, "BorderSoftBrush");

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var titles = new StackPanel { Spacing = 4 };
        Grid.SetColumn(titles, 0);
        titles.Children.Add(CreateResourceText("Improve_Title", "h3"));

        var subtitle = CreateResourceText("Improve_Subtitle", "muted");
        subtitle.FontSize = 11.5;
        subtitle.TextWrapping = TextWrapping.Wrap;
        // MaxWidth keeps the wrapped subtitle at a readable line length even when the header is
        // very wide.
        subtitle.MaxWidth = 620;
        subtitle.HorizontalAlignment = HorizontalAlignment.Left;
        titles.Children.Add(subtitle);

        var projectPath = new TextBlock
        {
            FontSize = 10,
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        projectPath.Classes.Add("muted");
        projectPath.Classes.Add("mono");
        BindTo(projectPath, TextBlock.TextProperty, "ProjectPath");
        // An empty or null ProjectPath collapses the line completely, so the 4px top margin adds
        // no gap.
        BindVisibleIfText(projectPath, "ProjectPath");
        titles.Children.Add(projectPath);
        layout.Children.Add(titles);

        var actions = new WrapPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(actions, 1);

        // This run button shares its content builder with the intro's button. It is hidden while
        // ShowIntro is true, because the intro shows its own run button then, and it is disabled
        // while IsRunning is true.
        var run = new Button { Margin = new Thickness(0, 0, 0, 6), Content = CreateRunContent() };
        run.Classes.Add("navchip");
        BindTo(run, Button.CommandProperty, "RunCommand");
        run.Bind(Visual.IsVisibleProperty, new Binding("!ShowIntro"));
        run.Bind(InputElement.IsEnabledProperty, new Binding("!IsRunning"));
        actions.Children.Add(run);

        var explain = new Button { Margin = new Thickness(8, 0, 0, 6) };
        explain.Classes.Add("aichip");
        BindTo(explain, Button.CommandProperty, "ExplainCommand");
        BindVisible(explain, "ShowExplainButton");
        // Lock and wand icons are bound to IsExplainLocked and its negation. When the property
        // resolves to a bool, only one of them is visible in front of the label.
        var explainContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var lockIcon = CreateIcon("fa-solid fa-lock", 10);
        lockIcon.VerticalAlignment = VerticalAlignment.Center;
        BindVisible(lockIcon, "IsExplainLocked");
        explainContent.Children.Add(lockIcon);
        var wandIcon = CreateIcon("fa-solid fa-wand-magic-sparkles", 11);
        wandIcon.VerticalAlignment = VerticalAlignment.Center;
        wandIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsExplainLocked"));
        explainContent.Children.Add(wandIcon);
        var explainLabel = CreateResourceText("Guidance_Explain");
        explainLabel.VerticalAlignment = VerticalAlignment.Center;
        explainContent.Children.Add(explainLabel);
        explain.Content = explainContent;
        actions.Children.Add(explain);

        // The progress chip and the cancel button below are both bound to IsExplaining, so they
        // appear and disappear together.
        var progress = new Border
        {
            Margin = new Thickness(8, 0, 0, 6),
            Padding = new Thickness(10, 5, 10, 5)
        };
        progress.Classes.Add("aichip");
        BindVisible(progress, "IsExplaining");
        var progressContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        // An indeterminate bar only shows that work is in progress. The actual status text comes
        // from ExplainStatus next to it.
        progressContent.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 54,
            Height = 3,
            VerticalAlignment = VerticalAlignment.Center
        });
        var status = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        BindTo(status, TextBlock.TextProperty, "ExplainStatus");
        progressContent.Children.Add(status);
        progress.Child = progressContent;
        actions.Children.Add(progress);

        var cancel = new Button { Margin = new Thickness(8, 0, 0, 6) };
        cancel.Classes.Add("navchip");
        BindTo(cancel, Button.CommandProperty, "CancelExplainCommand");
        BindResource(cancel, ContentControl.ContentProperty, "Guidance_Cancel");
        BindVisible(cancel, "IsExplaining");
        actions.Children.Add(cancel);

        layout.Children.Add(actions);
        header.Child = layout;
        return header;
    }

    /// <summary>
    /// Instance method because the panel factory and item builder it passes are instance members.
    /// The bar is shown only with results, and each AdviceCategoryViewModel in Categories is
    /// rendered through CreateCategoryItem inside a panel from CreateCategoryItemsPanel.
    /// </summary>
    private Control BuildCategoryBar()
    {
        var bar = new Border
        {
            Padding = new Thickness(26, 12, 26, 12),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        BindResource(bar, Border.BorderBrushProperty, "BorderSoftBrush");
        BindVisible(bar, "HasResults");

        var categories = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateCategoryItemsPanel),
            ItemTemplate = new FuncDataTemplate<AdviceCategoryViewModel>((category, _) => CreateCategoryItem(category))
        };
        BindTo(categories, ItemsControl.ItemsSourceProperty, "Categories");
        bar.Child = categories;
        return bar;
    }

    /// <summary>
    /// A Panel places all four state views in the same cell, one over another, with later children
    /// drawn on top. The visibility bindings inside each view decide which one is seen. If two
    /// flags are true at once, both views render overlapped.
    /// </summary>
    private Control BuildBody()
    {
        var body = new Panel();
        body.Children.Add(BuildIntro());
        body.Children.Add(BuildRunning());
        body.Children.Add(BuildError());
        body.Children.Add(BuildResults());
        return body;
    }

    /// <summary>
    /// The intro is centred both ways and capped at 520 wide, so the wrapped body text stays a
    /// short block in the middle of the body row.
    /// </summary>
    private static Control BuildIntro()
    {
        var intro = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 14,
            MaxWidth = 520
        };
        BindVisible(intro, "ShowIntro");

        var icon = CreateIcon("fa-solid fa-clipboard-check", 34);
        BindResource(icon, TemplatedControl.ForegroundProperty, "TextMutedBrush");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        intro.Children.Add(icon);

        var title = CreateResourceText("Improve_Intro_Title", "h3");
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.TextAlignment = TextAlignment.Center;
        intro.Children.Add(title);

        var text = CreateResourceText("Improve_Intro_Body", "muted");
        text.TextWrapping = TextWrapping.Wrap;
        text.TextAlignment = TextAlignment.Center;
        intro.Children.Add(text);

        // This button has no IsEnabled or visibility binding of its own. It disappears with the
        // whole intro panel when ShowIntro goes false.
        var run = new Button { HorizontalAlignment = HorizontalAlignment.Center, Content = CreateRunContent() };
        run.Classes.Add("navchip");
        BindTo(run, Button.CommandProperty, "RunCommand");
        intro.Children.Add(run);
        return intro;
    }

    private static Control BuildRunning()
    {
        var running = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12
        };
        BindVisible(running, "IsRunning");
        running.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 180, Height = 3 });

        var label = CreateResourceText("Improve_Running", "muted");
        label.HorizontalAlignment = HorizontalAlignment.Center;
        running.Children.Add(label);
        return running;
    }

    /// <summary>
    /// Error card shown when HasError is true. The icon sits in an Auto column beside the details
    /// column, so long messages wrap under the title rather than under the icon.
    /// </summary>
    private static Control BuildError()
    {
        var card = new Border
        {
            MaxWidth = 560,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        card.Classes.Add("card");
        BindVisible(card, "HasError");

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        var icon = CreateIcon("fa-solid fa-triangle-exclamation", 18);
        Grid.SetColumn(icon, 0);
        BindResource(icon, TemplatedControl.ForegroundProperty, "WarningBrush");
        icon.Margin = new Thickness(0, 2, 14, 0);
        icon.VerticalAlignment = VerticalAlignment.Top;
        layout.Children.Add(icon);

        var details = new StackPanel { Spacing = 10 };
        Grid.SetColumn(details, 1);

        var title = CreateResourceText("Improve_Failed");
        title.FontWeight = FontWeight.SemiBold;
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        title.TextWrapping = TextWrapping.Wrap;
        details.Children.Add(title);

        // ErrorMessage uses the mono class and wraps, so long raw messages break across lines
        // instead of widening the card past its 560 limit.
        var message = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        message.Classes.Add("muted");
        message.Classes.Add("mono");
        BindTo(message, TextBlock.TextProperty, "ErrorMessage");
        details.Children.Add(message);

        var retry = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        retry.Classes.Add("navchip");
        // Retry reuses RunCommand, so retrying after a failure starts exactly the same run as the
        // header and intro buttons.
        BindTo(retry, Button.CommandProperty, "RunCommand");
        BindResource(retry, ContentControl.ContentProperty, "Improve_Retry");
        details.Children.Add(retry);

        layout.Children.Add(details);
        card.Child = layout;
        return card;
    }

    /// <summary>
    /// Instance method because the findings item builder and panel factory are instance members.
    /// Disabling horizontal scrolling gives the content the viewport's width as a finite limit,
    /// which is what makes the wrapping text and the responsive card panel wrap instead of
    /// stretching sideways.
    /// </summary>
    private Control BuildResults()
    {
        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        BindVisible(scroller, "HasResults");

        // MaxWidth 1500 with left alignment stops cards from spreading across very wide windows.
        // The bottom margin leaves room after the last card when scrolled to the end.
        var results = new StackPanel
        {
            Margin = new Thickness(26, 18, 26, 32),
            Spacing = 14,
            MaxWidth = 1500,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // The order of the children here is the order on screen: an empty-result note, guidance,
        // the guidance warning, the no-agent hint, findings, the passed summary, then the three
        // side cards. Each one hides itself through its own binding.
        results.Children.Add(BuildNothingFoundCard());
        results.Children.Add(BuildGuidanceCard());
        results.Children.Add(BuildGuidanceWarningCard());

        var noAgent = CreateResourceText("Guidance_NoAgent", "muted");
        noAgent.FontSize = 11;
        noAgent.TextWrapping = TextWrapping.Wrap;
        BindVisible(noAgent, "ShowNoAgentHint");
        results.Children.Add(noAgent);

        // Each AdviceFindingViewModel in Findings is built by CreateFindingItem and laid out by
        // the panel from CreateFindingsItemsPanel.
        var findings = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateFindingsItemsPanel),
            ItemTemplate = new FuncDataTemplate<AdviceFindingViewModel>((finding, _) => CreateFindingItem(finding))
        };
        BindTo(findings, ItemsControl.ItemsSourceProperty, "Findings");
        results.Children.Add(findings);

        results.Children.Add(BuildPassedSummary());

        // The three list cards share one ResponsiveWrapPanel with MinItemWidth 360 and ItemSpacing
        // 14.
        var sideCards = new ResponsiveWrapPanel { MinItemWidth = 360, ItemSpacing = 14 };
        sideCards.Children.Add(BuildListCard(
            "fa-solid fa-circle-minus", 12, "WarningBrush", "Improve_CouldNotRun", "Skips", "HasSkips",
            new FuncDataTemplate<AdviceSkipViewModel>((skip, _) => CreateSkipItem(skip))));
        sideCards.Children.Add(BuildListCard(
            "fa-solid fa-eye-slash", 12, "TextMutedBrush", "Improve_Dismissed", "Dismissals", "HasDismissals",
            new FuncDataTemplate<AdviceDismissalViewModel>((dismissal, _) => CreateDismissalItem(dismissal))));
        // Passing null as the visibility path means the not-checked card gets no visibility
        // binding. It shows whenever the results view does, even if BlindSpots is empty. Its items
        // are AdviceBlindSpot objects rather than view models.
        sideCards.Children.Add(BuildListCard(
            "fa-solid fa-binoculars", 11, "TextSecondaryBrush", "Improve_NotChecked", "BlindSpots", null,
            new FuncDataTemplate<AdviceBlindSpot>((blindSpot, _) => CreateBlindSpotItem(blindSpot))));
        results.Children.Add(sideCards);

        scroller.Content = results;
        return scroller;
    }

    /// <summary>
    /// Shown only when ShowNothingFound is true. This is a static card with a success icon, a title
    /// and a wrapped body, all taken from resources.
    /// </summary>
    private static Control BuildNothingFoundCard()
    {
        var card = new Border { Margin = new Thickness(0) };
        card.Classes.Add("card");
        BindVisible(card, "ShowNothingFound");

        var content = new StackPanel { Spacing = 8 };

        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var icon = CreateIcon("fa-solid fa-circle-check", 15);
        BindResource(icon, TemplatedControl.ForegroundProperty, "SuccessBrush");
        icon.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(icon);
        var title = CreateResourceText("Improve_NothingFound");
        title.FontWeight = FontWeight.SemiBold;
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        title.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(title);
        content.Children.Add(heading);

        var text = CreateResourceText("Improve_NothingFound_Body", "muted");
        text.FontSize = 11.5;
        text.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(text);

        card.Child = content;
        return card;
    }

    /// <summary>
    /// Instance method because its step template calls CreateGuidanceStepItem. Unlike the other
    /// cards, it overrides the card background and border with accent brushes so that it stands out
    /// as the place to start.
    /// </summary>
    private Control BuildGuidanceCard()
    {
        var card = new Border { Margin = new Thickness(0) };
        card.Classes.Add("card");
        BindVisible(card, "HasGuidance");
        BindResource(card, Border.BackgroundProperty, "AccentSoftBrush");
        BindResource(card, Border.BorderBrushProperty, "AccentBrush");

        var content = new StackPanel { Spacing = 9 };

        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        var icon = CreateIcon("fa-solid fa-wand-magic-sparkles", 12);
        BindResource(icon, TemplatedControl.ForegroundProperty, "AccentBrush");
        icon.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(icon);
        var title = CreateResourceText("Guidance_StartHere");
        title.FontWeight = FontWeight.SemiBold;
        BindResource(title, TextBlock.ForegroundProperty, "AccentBrush");
        title.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(title);
        content.Children.Add(heading);

        // The template is typed to string, so each entry of GuidanceSteps is passed to
        // CreateGuidanceStepItem as plain text.
        var steps = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((step, _) => CreateGuidanceStepItem(step))
        };
        BindTo(steps, ItemsControl.ItemsSourceProperty, "GuidanceSteps");
        content.Children.Add(steps);

        var summary = new TextBlock { FontSize = 10.5, TextWrapping = TextWrapping.Wrap };
        summary.Classes.Add("muted");
        BindTo(summary, TextBlock.TextProperty, "GuidanceSummary");
        content.Children.Add(summary);

        // The note has both a text binding and a separate HasGuidanceNote flag. The summary above
        // has only a text binding and no visibility binding.
        var note = new TextBlock { FontSize = 10.5, TextWrapping = TextWrapping.Wrap };
        note.Classes.Add("muted");
        BindTo(note, TextBlock.TextProperty, "GuidanceNote");
        BindVisible(note, "HasGuidanceNote");
        content.Children.Add(note);

        var discard = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        discard.Classes.Add("navchip");
        BindTo(discard, Button.CommandProperty, "DiscardGuidanceCommand");
        // The tooltip and the label are separate resource keys, so each can be translated or
        // changed on its own.
        BindResource(discard, ToolTip.TipProperty, "Guidance_Discard_Hint");
        BindResource(discard, ContentControl.ContentProperty, "Guidance_Discard");
        content.Children.Add(discard);

        card.Child = content;
        return card;
    }

    /// <summary>
    /// The warning card lays its icon and text side by side in a horizontal StackPanel. The icon's
    /// 2px top margin lines it up with the first line of text.
    /// </summary>
    private static Control BuildGuidanceWarningCard()
    {
        var card = new Border { Margin = new Thickness(0) };
        card.Classes.Add("card");
        BindVisible(card, "HasGuidanceWarning");

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };

        var icon = CreateIcon("fa-solid fa-triangle-exclamation", 13);
        BindResource(icon, TemplatedControl.ForegroundProperty, "WarningBrush");
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);
        content.Children.Add(icon);

        var text = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        text.Classes.Add("muted");
        BindTo(text, TextBlock.TextProperty, "GuidanceWarning");
        content.Children.Add(text);

        card.Child = content;
        return card;
    }

    /// <summary>
    /// The summary row exists only while PassedSummary is a non-empty string. The Auto/star columns
    /// keep the check icon fixed at the left while the text wraps beside it.
    /// </summary>
    private static Control BuildPassedSummary()
    {
        var summary = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        BindVisibleIfText(summary, "PassedSummary");

        var icon = CreateIcon("fa-solid fa-circle-check", 12);
        Grid.SetColumn(icon, 0);
        BindResource(icon, TemplatedControl.ForegroundProperty, "SuccessBrush");
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(2, 1, 9, 0);
        summary.Children.Add(icon);

        var text = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(text, 1);
        BindTo(text, TextBlock.TextProperty, "PassedSummary");
        BindResource(text, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        summary.Children.Add(text);

        return summary;
    }

    /// <summary>
    /// Builds one titled list card: a 28x28 rounded badge holding the icon, a wrapping semibold
    /// title from titleKey, and an ItemsControl bound to itemsPath using the caller's template.
    /// When visiblePath is null, the card gets no visibility binding of its own.
    /// </summary>
    private static Border BuildListCard(
        string iconValue,
        double iconSize,
        string iconBrushKey,
        string titleKey,
        string itemsPath,
        string? visiblePath,
        IDataTemplate itemTemplate)
    {
        var card = new Border { Margin = new Thickness(0) };
        card.Classes.Add("card");
        if (visiblePath != null)
        {
            BindVisible(card, visiblePath);
        }

        var content = new StackPanel { Spacing = 10 };

        var heading = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var badge = new Border
        {
            CornerRadius = new CornerRadius(7),
            Width = 28,
            Height = 28,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(badge, 0);
        BindResource(badge, Border.BackgroundProperty, "SurfaceMutedBrush");
        var icon = CreateIcon(iconValue, iconSize);
        // The icon colour is resolved from iconBrushKey, so callers pick a theme brush by name,
        // such as WarningBrush for skipped checks.
        BindResource(icon, TemplatedControl.ForegroundProperty, iconBrushKey);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        badge.Child = icon;
        heading.Children.Add(badge);

        var title = CreateResourceText(titleKey);
        Grid.SetColumn(title, 1);
        title.FontWeight = FontWeight.SemiBold;
        title.FontSize = 13;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.TextWrapping = TextWrapping.Wrap;
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        heading.Children.Add(title);
        content.Children.Add(heading);

        var items = new ItemsControl { ItemTemplate = itemTemplate };
        BindTo(items, ItemsControl.ItemsSourceProperty, itemsPath);
        content.Children.Add(items);

        card.Child = content;
        return card;
    }

    /// <summary>
    /// Returns a new icon-and-label tree on every call. This lets the header and the intro each get
    /// their own instance, because an Avalonia control can only have one parent.
    /// </summary>
    private static Control CreateRunContent()
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var icon = CreateIcon("fa-solid fa-wand-sparkles", 11);
        icon.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(icon);
        var label = CreateResourceText("Improve_Run");
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);
        return content;
    }

    /// <summary>
    /// Value is the icon string the Projektanker icon control resolves, for example "fa-solid
    /// fa-lock". FontSize sets the glyph size.
    /// </summary>
    private static Icon CreateIcon(string value, double fontSize)
    {
        return new Icon { Value = value, FontSize = fontSize };
    }

    /// <summary>
    /// The style classes are applied before the text binding. Calling it with no classes passes an
    /// empty array, so nothing is added.
    /// </summary>
    private static TextBlock CreateResourceText(string key, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        BindResource(text, TextBlock.TextProperty, key);
        return text;
    }

    /// <summary>
    /// GetResourceObservable looks the key up from the control's place in the tree and pushes a new
    /// value whenever that resource changes. Bound text and brushes therefore follow theme or
    /// language resource swaps without rebuilding the page.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }

    /// <summary>
    /// A Binding with only a path and no source resolves against the control's inherited
    /// DataContext. It updates whenever that DataContext or the named property changes.
    /// </summary>
    private static void BindTo(Control control, AvaloniaProperty property, string path)
    {
        control.Bind(property, new Binding(path));
    }

    /// <summary>
    /// FallbackValue false hides the control whenever the path cannot be resolved, for example
    /// before a DataContext is assigned. This keeps the overlapping state views from all appearing
    /// at once.
    /// </summary>
    private static void BindVisible(Control control, string path)
    {
        control.Bind(Visual.IsVisibleProperty, new Binding(path) { FallbackValue = false });
    }

    /// <summary>
    /// StringConverters.IsNotNullOrEmpty turns the bound string into a bool. "src" makes the
    /// control visible, while "" or null hides it. An unresolvable path also hides it through the
    /// false fallback.
    /// </summary>
    private static void BindVisibleIfText(Control control, string path)
    {
        control.Bind(Visual.IsVisibleProperty, new Binding(path)
        {
            Converter = StringConverters.IsNotNullOrEmpty,
            FallbackValue = false
        });
    }
}

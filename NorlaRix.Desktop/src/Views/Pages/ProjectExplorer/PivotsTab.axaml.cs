/*
 * Builds the Pivots page of the Project Explorer entirely in code: a header row of scope tabs over
 * a body split into a list pane, a draggable splitter and a detail pane. Every value comes from
 * bindings by path against the inherited DataContext, or from dynamic resources for text and
 * brushes. Scope and sort buttons send the string "0" or "1" to SetScopeCommand or SetSortCommand.
 * The lists, hints and cards then show or hide through boolean properties such as IsCallableScope,
 * HasSelection and HasGit. The two detail cards swap their own DataContext for the selected item,
 * so they reach back to the page's DataContext through an ancestor binding.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.ViewModels.Pages;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

/// <summary>
/// "Pivots" surface of the Project Explorer: the pivot and file-pivot lists with their
/// impact / heavy ordering, and the selected pivot's relationships (what it uses and
/// what uses it) or the selected file's metrics and history.
/// </summary>
public partial class PivotsTab : UserControl
{
    /// <summary>
    /// The whole visual tree is built here at construction, with no XAML loader, so the content
    /// exists before the DataContext is attached.
    /// </summary>
    public PivotsTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The name scope is created first and handed to the detail pane so it can register the scroll
    /// viewer. It is attached to this control and completed only after every child is built,
    /// because registrations must happen before Complete.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        BindResource(root, Panel.BackgroundProperty, "AppBackgroundBrush");
        Content = root;

        // Scope tabs: callables / files.
        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 0, 14, 0)
        };
        Grid.SetRow(header, 0);
        BindResource(header, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(header, Border.BorderBrushProperty, "BorderSoftBrush");
        var track = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 7, 0, 7)
        };
        track.Classes.Add("ptabtrack");
        var scopeTabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        scopeTabs.Children.Add(CreateScopeTab("IsCallableScope", "0", "Pivots_ScopeCallablesHint", "fa-solid fa-code", "Pivots_ScopeCallables"));
        scopeTabs.Children.Add(CreateScopeTab("IsFileScope", "1", "Pivots_ScopeFilesHint", "fa-regular fa-file-code", "Pivots_ScopeFiles"));
        track.Child = scopeTabs;
        header.Child = track;
        root.Children.Add(header);

        var body = new Grid();
        Grid.SetRow(body, 1);
        body.ColumnDefinitions.Add(new ColumnDefinition(430, GridUnitType.Pixel) { MinWidth = 300 });
        body.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        body.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 360 });
        root.Children.Add(body);

        body.Children.Add(BuildListPane());

        var splitter = new GridSplitter { Width = 4, ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        BindResource(splitter, TemplatedControl.BackgroundProperty, "BorderSoftBrush");
        body.Children.Add(splitter);

        body.Children.Add(BuildDetailPane(nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private Control BuildListPane()
    {
        // The right border alone draws the line between this pane and the splitter.
        var pane = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        Grid.SetColumn(pane, 0);
        BindResource(pane, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(pane, Border.BorderBrushProperty, "BorderSoftBrush");

        // Three rows: title block, sort controls, then the list that fills the remaining height.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        pane.Child = grid;

        // Title block.
        var titleBlock = new StackPanel { Spacing = 4, Margin = new Thickness(16, 14, 16, 12) };
        Grid.SetRow(titleBlock, 0);
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        var titleIcon = FaIcon("fa-solid fa-bolt-lightning", 14);
        BindResource(titleIcon, TemplatedControl.ForegroundProperty, "AccentBrush");
        titleRow.Children.Add(titleIcon);
        var title = ResourceText("Pivots_Title");
        title.Classes.Add("h3");
        title.VerticalAlignment = VerticalAlignment.Center;
        titleRow.Children.Add(title);
        titleBlock.Children.Add(titleRow);

        var subtitle = ResourceText("Pivots_Subtitle");
        subtitle.Classes.Add("muted");
        subtitle.FontSize = 11;
        subtitle.TextWrapping = TextWrapping.Wrap;
        titleBlock.Children.Add(subtitle);

        var projectPath = new TextBlock { FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis };
        projectPath.Classes.Add("mono");
        projectPath.Classes.Add("muted");
        projectPath.Bind(TextBlock.TextProperty, new Binding("ProjectPath"));
        // Hidden when the path is null or empty, so an empty line does not appear in the title
        // block.
        projectPath.Bind(Visual.IsVisibleProperty, new Binding("ProjectPath") { Converter = StringConverters.IsNotNullOrEmpty });
        titleBlock.Children.Add(projectPath);

        var status = new TextBlock { FontSize = 10, TextWrapping = TextWrapping.Wrap };
        status.Classes.Add("muted");
        status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
        // The status line follows the same rule and appears only while StatusMessage holds text.
        status.Bind(Visual.IsVisibleProperty, new Binding("StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty });
        titleBlock.Children.Add(status);
        grid.Children.Add(titleBlock);

        // Ordering: impact / heavy.
        var sortBlock = new StackPanel { Spacing = 8, Margin = new Thickness(16, 0, 16, 10) };
        Grid.SetRow(sortBlock, 1);
        var sortTrack = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(3)
        };
        BindResource(sortTrack, Border.BackgroundProperty, "CodeBackgroundBrush");
        var sortGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        // Column 0 holds the impact tab and column 1 the heavy tab, each taking half the track's
        // width through the "*,*" columns.
        sortGrid.Children.Add(CreateSortTab(0, "IsImpactSort", "0", "fa-solid fa-arrow-right-to-bracket", "Pivots_Impact"));
        sortGrid.Children.Add(CreateSortTab(1, "IsHeavySort", "1", "fa-solid fa-arrow-right-from-bracket", "Pivots_Heavy"));
        sortTrack.Child = sortGrid;
        sortBlock.Children.Add(sortTrack);
        // The four hints stack in the same block and each has its own visibility flag, so which
        // text shows depends entirely on the view model's flags.
        sortBlock.Children.Add(CreateHint("Pivots_ImpactHint", "ShowImpactHint"));
        sortBlock.Children.Add(CreateHint("Pivots_HeavyHint", "ShowHeavyHint"));
        sortBlock.Children.Add(CreateHint("Pivots_FileImpactHint", "ShowFileImpactHint"));
        sortBlock.Children.Add(CreateHint("Pivots_FileHeavyHint", "ShowFileHeavyHint"));
        grid.Children.Add(sortBlock);

        // Pivot list.
        var pivotList = new ListBox { Background = Brushes.Transparent };
        // Both lists sit in row 2 and take turns through their visibility bindings rather than
        // being swapped in and out of the tree.
        Grid.SetRow(pivotList, 2);
        pivotList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Pivots"));
        // The selection is bound to SelectedPivot, which also feeds the pivot card in the detail
        // pane.
        pivotList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedPivot"));
        pivotList.Bind(Visual.IsVisibleProperty, new Binding("IsCallableScope"));
        // Registering for both direct and bubbling routes lets a double-tap raised on an item's
        // inner content still reach OnPivotDoubleTapped.
        pivotList.AddHandler(InputElement.DoubleTappedEvent, new EventHandler<RoutedEventArgs>(OnPivotDoubleTapped), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        BindResource(pivotList, ToolTip.TipProperty, "Pivots_DoubleClickHint");
        // The typed template applies only to PivotRowViewModel items and builds a fresh row for
        // each one through BuildPivotRow.
        pivotList.ItemTemplate = new FuncDataTemplate<PivotRowViewModel>((_, _) => BuildPivotRow());
        grid.Children.Add(pivotList);

        // File pivot list.
        var fileList = new ListBox { Background = Brushes.Transparent };
        Grid.SetRow(fileList, 2);
        fileList.Bind(ItemsControl.ItemsSourceProperty, new Binding("FilePivots"));
        // SelectedFilePivot plays the same role for the file list that SelectedPivot plays for the
        // callable list.
        fileList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedFilePivot"));
        fileList.Bind(Visual.IsVisibleProperty, new Binding("IsFileScope"));
        fileList.AddHandler(InputElement.DoubleTappedEvent, new EventHandler<RoutedEventArgs>(OnFilePivotDoubleTapped), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        BindResource(fileList, ToolTip.TipProperty, "Pivots_DoubleClickHint");
        fileList.ItemTemplate = new FuncDataTemplate<FilePivotRowViewModel>((_, _) => BuildFilePivotRow());
        grid.Children.Add(fileList);

        return pane;
    }

    private Control BuildDetailPane(NameScope nameScope)
    {
        // A Panel overlays the empty state and the scroll viewer in one cell; HasNoSelection and
        // HasSelection decide which one is visible.
        var detail = new Panel();
        Grid.SetColumn(detail, 2);

        // Empty state.
        var empty = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10
        };
        empty.Bind(Visual.IsVisibleProperty, new Binding("HasNoSelection"));
        var emptyIcon = new Icon { Value = "fa-solid fa-bolt-lightning", FontSize = 32, HorizontalAlignment = HorizontalAlignment.Center };
        BindResource(emptyIcon, TemplatedControl.ForegroundProperty, "TextMutedBrush");
        empty.Children.Add(emptyIcon);
        var selectHint = ResourceText("Pivots_SelectHint");
        selectHint.Classes.Add("muted");
        selectHint.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(selectHint);
        detail.Children.Add(empty);

        var scroll = new ScrollViewer
        {
            Name = "PivotDetailScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Registered under the same name it carries, so it can be found by name through the scope
        // completed in InitializeComponent.
        nameScope.Register("PivotDetailScroll", scroll);
        scroll.Bind(Visual.IsVisibleProperty, new Binding("HasSelection"));

        var content = new Border { Padding = new Thickness(24, 20, 24, 20) };
        // Pinning the content width to the viewport width lets wrapped text and stretched buttons
        // follow the pane as the splitter moves, since horizontal scrolling is disabled.
        content.Bind(Layoutable.WidthProperty, new Binding("Viewport.Width") { Source = scroll });
        var cards = new StackPanel { Spacing = 18 };
        // Both cards are always in the stack; each hides itself when its own source is null.
        cards.Children.Add(BuildPivotCard());
        cards.Children.Add(BuildFileCard());
        content.Child = cards;
        scroll.Content = content;
        detail.Children.Add(scroll);

        return detail;
    }

    private static Control BuildPivotCard()
    {
        var card = new Border { Margin = new Thickness(0) };
        card.Classes.Add("card");
        // From here on, plain bindings inside the card resolve against the selected pivot rather
        // than the page.
        card.Bind(StyledElement.DataContextProperty, new Binding("SelectedPivot"));
        // Visibility reads SelectedPivot from the enclosing UserControl's DataContext, because a
        // path on the card's own DataContext would now be relative to the pivot itself. A null
        // selection hides the card.
        var visible = AncestorBinding("DataContext.SelectedPivot");
        visible.Converter = ObjectConverters.IsNotNull;
        card.Bind(Visual.IsVisibleProperty, visible);

        var stack = new StackPanel { Spacing = 14 };

        var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Classes.Add("h3");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameRow.Children.Add(name);

        var kindBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        kindBadge.Bind(Border.BackgroundProperty, new Binding("KindSoft"));
        kindBadge.Bind(Visual.IsVisibleProperty, new Binding("HasKind"));
        var kindLabel = new TextBlock { FontSize = 9.5, FontWeight = FontWeight.Bold };
        kindLabel.Classes.Add("mono");
        kindLabel.Bind(TextBlock.TextProperty, new Binding("KindText"));
        kindLabel.Bind(TextBlock.ForegroundProperty, new Binding("KindBrush"));
        kindBadge.Child = kindLabel;
        nameRow.Children.Add(kindBadge);
        stack.Children.Add(nameRow);

        var qualifiedName = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        qualifiedName.Classes.Add("mono");
        qualifiedName.Classes.Add("muted");
        qualifiedName.Bind(TextBlock.TextProperty, new Binding("FullName"));
        stack.Children.Add(qualifiedName);

        var filePath = new TextBlock { FontSize = 11 };
        filePath.Classes.Add("mono");
        filePath.Classes.Add("muted");
        filePath.Bind(TextBlock.TextProperty, new Binding("Location"));
        // Visibility is keyed on FilePath while the text shows Location, so the line disappears
        // when the pivot has no file path.
        filePath.Bind(Visual.IsVisibleProperty, new Binding("FilePath") { Converter = StringConverters.IsNotNullOrEmpty });
        stack.Children.Add(filePath);

        var counts = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        // The arrow colors are fixed hex values, not theme resources, so they stay the same across
        // themes. The icons match the impact and heavy sort tabs.
        counts.Children.Add(CreateCountMetric(0, new Thickness(0, 0, 6, 0), "fa-solid fa-arrow-right-to-bracket", "#3B82F6", "FanInText", "Pivots_UsedBy"));
        counts.Children.Add(CreateCountMetric(1, new Thickness(6, 0, 0, 0), "fa-solid fa-arrow-right-from-bracket", "#F59E0B", "FanOutText", "Pivots_Uses"));
        stack.Children.Add(counts);

        var openGraph = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(11, 9, 11, 9)
        };
        openGraph.Classes.Add("linkrow");
        // The command lives on the page's view model, which is out of reach from the card's
        // DataContext, so it is found through the ancestor UserControl.
        openGraph.Bind(Button.CommandProperty, AncestorBinding("DataContext.OpenPivotRelationshipsCommand"));
        // The "." path passes the card's current DataContext, which is the selected pivot, as the
        // command parameter.
        openGraph.Bind(Button.CommandParameterProperty, new Binding("."));
        var openGraphContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        var graphIcon = FaIcon("fa-solid fa-diagram-project", 12);
        BindResource(graphIcon, TemplatedControl.ForegroundProperty, "AccentBrush");
        openGraphContent.Children.Add(graphIcon);
        var openGraphLabel = ResourceText("Pivots_OpenGraph");
        openGraphLabel.FontSize = 12.5;
        BindResource(openGraphLabel, TextBlock.ForegroundProperty, "AccentBrush");
        openGraphLabel.VerticalAlignment = VerticalAlignment.Center;
        openGraphContent.Children.Add(openGraphLabel);
        openGraph.Content = openGraphContent;
        stack.Children.Add(openGraph);

        card.Child = stack;
        return card;
    }

    private Control BuildFileCard()
    {
        var card = new Border { Margin = new Thickness(0) };
        card.Classes.Add("card");
        // The file card mirrors the pivot card's pattern, using PivotFile both as its DataContext
        // and, through the ancestor binding below, as its visibility source.
        card.Bind(StyledElement.DataContextProperty, new Binding("PivotFile"));
        var visible = AncestorBinding("DataContext.PivotFile");
        visible.Converter = ObjectConverters.IsNotNull;
        card.Bind(Visual.IsVisibleProperty, visible);

        var stack = new StackPanel { Spacing = 14 };

        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var fileIcon = new Icon { FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
        fileIcon.Bind(Icon.ValueProperty, new Binding("Icon"));
        fileIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("IconBrush"));
        headerRow.Children.Add(fileIcon);
        var names = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        var fileName = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 14 };
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        BindResource(fileName, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        names.Children.Add(fileName);
        var relativePath = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        relativePath.Classes.Add("mono");
        relativePath.Classes.Add("muted");
        relativePath.Bind(TextBlock.TextProperty, new Binding("RelativePath"));
        names.Children.Add(relativePath);
        headerRow.Children.Add(names);
        stack.Children.Add(headerRow);

        var metrics = new ItemsControl();
        metrics.Bind(ItemsControl.ItemsSourceProperty, new Binding("Metrics"));
        // The panel that lays out the metric tiles comes from BuildMetricTilesPanel, and each
        // MetricTileViewModel item is drawn by BuildMetricTile.
        metrics.ItemsPanel = new FuncTemplate<Panel?>(BuildMetricTilesPanel);
        metrics.ItemTemplate = new FuncDataTemplate<MetricTileViewModel>((_, _) => BuildMetricTile());
        stack.Children.Add(metrics);

        var divider = new Border();
        divider.Classes.Add("divider");
        // The divider and the git section share the HasGit flag, so the divider never appears
        // without the section below it.
        divider.Bind(Visual.IsVisibleProperty, new Binding("HasGit"));
        stack.Children.Add(divider);

        var git = new StackPanel { Spacing = 10 };
        git.Bind(Visual.IsVisibleProperty, new Binding("HasGit"));

        var gitHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var gitIcon = FaIcon("fa-brands fa-git-alt", 12);
        // The git icon uses a fixed brush rather than a theme resource.
        gitIcon.Foreground = new SolidColorBrush(Color.Parse("#F14E32"));
        gitHeader.Children.Add(gitIcon);
        var gitTitle = ResourceText("Overview_Git");
        gitTitle.Classes.Add("section");
        gitTitle.Margin = new Thickness(0);
        gitTitle.VerticalAlignment = VerticalAlignment.Center;
        gitHeader.Children.Add(gitTitle);
        var gitSummary = new TextBlock { FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center };
        gitSummary.Classes.Add("mono");
        gitSummary.Classes.Add("muted");
        gitSummary.Bind(TextBlock.TextProperty, new Binding("GitSummary"));
        gitHeader.Children.Add(gitSummary);
        git.Children.Add(gitHeader);

        // Three columns: first-added in column 0, a fixed 10-pixel gap, last-touched in column 2.
        var dates = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        // The out value exposes the inner TextBlock so the tooltip attaches to the date text alone
        // rather than to the whole metric tile.
        var firstAdded = CreateDateMetric(0, "FirstAddedDate", "Panel_FirstAdded", out var firstAddedValue);
        firstAdded.Bind(Visual.IsVisibleProperty, new Binding("HasFirstAdded"));
        firstAddedValue.Bind(ToolTip.TipProperty, new Binding("FirstAddedTooltip"));
        dates.Children.Add(firstAdded);
        // Last-touched has no flag of its own and shows whenever the git section is visible.
        dates.Children.Add(CreateDateMetric(2, "LastTouchedDate", "Panel_LastTouched", out _));
        git.Children.Add(dates);

        var author = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // Width and height of 30 with a corner radius of 15 (half of 30) turn the border into a
        // circle for the initials.
        var avatar = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(avatar, 0);
        BindResource(avatar, Border.BackgroundProperty, "AccentSoftBrush");
        var initials = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("AuthorInitials"));
        BindResource(initials, TextBlock.ForegroundProperty, "AccentBrush");
        avatar.Child = initials;
        author.Children.Add(avatar);

        var authorInfo = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(authorInfo, 1);
        var lastAuthor = new TextBlock { FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis };
        lastAuthor.Bind(TextBlock.TextProperty, new Binding("LastAuthor"));
        BindResource(lastAuthor, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        authorInfo.Children.Add(lastAuthor);
        var commitRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        commitRow.Children.Add(MutedSmallText("LastCommitSummary"));
        // The separator is a literal character and is not taken from resources.
        var separator = new TextBlock { Text = "·", FontSize = 10.5 };
        separator.Classes.Add("muted");
        commitRow.Children.Add(separator);
        commitRow.Children.Add(MutedSmallText("LastTouchedDate"));
        authorInfo.Children.Add(commitRow);
        author.Children.Add(authorInfo);
        git.Children.Add(author);

        stack.Children.Add(git);
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Both scope tabs share the "ptab" class; the "active" class is added while the boolean at
    /// activePath is true. The tab then sends its string parameter to SetScopeCommand.
    /// </summary>
    private static Button CreateScopeTab(string activePath, string parameter, string hintKey, string icon, string labelKey)
    {
        var button = new Button { CommandParameter = parameter };
        button.Classes.Add("ptab");
        button.BindClass("active", new Binding(activePath), null);
        button.Bind(Button.CommandProperty, new Binding("SetScopeCommand"));
        BindResource(button, ToolTip.TipProperty, hintKey);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(FaIcon(icon, 12));
        var label = ResourceText(labelKey);
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);
        button.Content = content;
        return button;
    }

    /// <summary>
    /// Works like CreateScopeTab but places the button in a grid column and stretches it to the
    /// column width. It sends its parameter to SetSortCommand and sets no tooltip.
    /// </summary>
    private static Button CreateSortTab(int column, string activePath, string parameter, string icon, string labelKey)
    {
        var button = new Button
        {
            CommandParameter = parameter,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(button, column);
        button.Classes.Add("ptab");
        button.BindClass("active", new Binding(activePath), null);
        button.Bind(Button.CommandProperty, new Binding("SetSortCommand"));
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        content.Children.Add(FaIcon(icon, 11));
        var label = ResourceText(labelKey);
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);
        button.Content = content;
        return button;
    }

    /// <summary>
    /// Produces a small wrapped, muted line of resource text that is shown only while the boolean
    /// at visiblePath is true.
    /// </summary>
    private static TextBlock CreateHint(string textKey, string visiblePath)
    {
        var hint = ResourceText(textKey);
        hint.Classes.Add("muted");
        hint.FontSize = 10.5;
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        return hint;
    }

    /// <summary>
    /// Builds one count tile: a colored arrow next to a large number bound to countPath, with a
    /// resource label underneath. Color.Parse throws if the color string is not a valid color.
    /// </summary>
    private static Border CreateCountMetric(int column, Thickness margin, string icon, string color, string countPath, string labelKey)
    {
        var metric = new Border { Margin = margin };
        Grid.SetColumn(metric, column);
        metric.Classes.Add("metric");
        var stack = new StackPanel { Spacing = 6 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var arrow = FaIcon(icon, 13);
        arrow.Foreground = new SolidColorBrush(Color.Parse(color));
        row.Children.Add(arrow);
        var count = new TextBlock { FontSize = 22, FontWeight = FontWeight.SemiBold };
        count.Classes.Add("mono");
        count.Bind(TextBlock.TextProperty, new Binding(countPath));
        BindResource(count, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        row.Children.Add(count);
        stack.Children.Add(row);
        var label = ResourceText(labelKey);
        label.Classes.Add("muted");
        label.FontSize = 11;
        stack.Children.Add(label);
        metric.Child = stack;
        return metric;
    }

    /// <summary>
    /// Builds a date tile with the value above its label. The value TextBlock is returned through
    /// the out parameter so callers can add further bindings to it.
    /// </summary>
    private static Border CreateDateMetric(int column, string valuePath, string labelKey, out TextBlock value)
    {
        var metric = new Border { Margin = new Thickness(0) };
        Grid.SetColumn(metric, column);
        metric.Classes.Add("metric");
        var stack = new StackPanel { Spacing = 1 };
        value = new TextBlock { FontSize = 12.5 };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        BindResource(value, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        stack.Children.Add(value);
        var label = ResourceText(labelKey);
        label.Classes.Add("muted");
        label.FontSize = 10;
        stack.Children.Add(label);
        metric.Child = stack;
        return metric;
    }

    /// <summary>
    /// Creates a 10.5-size muted line bound to path; the commit row uses it for both the summary
    /// and the date.
    /// </summary>
    private static TextBlock MutedSmallText(string path)
    {
        var text = new TextBlock { FontSize = 10.5 };
        text.Classes.Add("muted");
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static Icon FaIcon(string value, double size) =>
        new Icon { Value = value, FontSize = size, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// The text is bound as a dynamic resource rather than read once, so it updates whenever the
    /// resource behind the key changes.
    /// </summary>
    private static TextBlock ResourceText(string key)
    {
        var text = new TextBlock();
        BindResource(text, TextBlock.TextProperty, key);
        return text;
    }

    /// <summary>
    /// Resolves path against the nearest UserControl ancestor. For the cards built here that is
    /// this tab, because no UserControl is created between them and the tab.
    /// </summary>
    private static Binding AncestorBinding(string path) => new(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    /// <summary>
    /// Wrapping the key in a DynamicResourceExtension looks it up through the element's resource
    /// chain and reapplies it when the resource changes, for example on a theme switch.
    /// </summary>
    private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.Bind(property, new DynamicResourceExtension(key));
}

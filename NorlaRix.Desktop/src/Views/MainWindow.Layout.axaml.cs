/*
 * Builds the main window's whole visual tree in code: a 38-pixel title bar row above a body that
 * holds a sidebar and a page host. Most content comes from bindings to the DataContext
 * (HasProject, the Explorer paths, NavItems, CurrentPage), and brushes and captions come through
 * DynamicResourceExtension, so theme or language changes apply without rebuilding.
 * InitializeComponent calls AddStyles first, then creates the controls and registers the named
 * ones in a new NameScope. That scope is attached to the window and completed only after Content
 * is set, and the Get-based properties below resolve through it.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.ViewModels.Pages;
using IconControl = Projektanker.Icons.Avalonia.Icon;

namespace NorlaRix.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each URI is opened through AssetLoader once for every use: the icon serves the window icon
    /// and the title-bar image, and the brand image serves both the expanded and the collapsed
    /// sidebar header.
    /// </summary>
    private const string AppIconUri = "avares://NorlaRix.Desktop/Assets/dallazo.ico";
    private const string BrandImageUri = "avares://NorlaRix.Desktop/Assets/dallazo-brand.png";

    /// <summary>
    /// Each access looks the control up by name in the window's name scope, so these properties
    /// work only after InitializeComponent has attached that scope. nameof keeps the lookup key
    /// equal to the registered string.
    /// </summary>
    private StackPanel TitleBarIdentity => this.Get<StackPanel>(nameof(TitleBarIdentity));
    private StackPanel TitleBarControls => this.Get<StackPanel>(nameof(TitleBarControls));
    private ItemsControl NavList => this.Get<ItemsControl>(nameof(NavList));

    /// <summary>
    /// The title-bar row height of 38 in the root grid matches ExtendClientAreaTitleBarHeightHint.
    /// The sidebar's width is bound to SidebarWidth and animated over 180 ms. ClipToBounds hides
    /// content that overflows while the sidebar narrows, and the collapsed and expanded brand
    /// variants switch on IsSidebarCollapsed.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Width = 1240;
        Height = 720;
        MinWidth = 960;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        this[!TemplatedControl.BackgroundProperty] = new DynamicResourceExtension("AppBackgroundBrush");
        TransparencyLevelHint = new[] { WindowTransparencyLevel.None };
        Icon = new WindowIcon(AssetLoader.Open(new Uri(AppIconUri)));
        Title = "NorlaRix";
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.PreferSystemChrome;
        ExtendClientAreaTitleBarHeightHint = 38;

        AddStyles();

        // Title bar
        var titleBar = new Border
        {
            [Grid.RowProperty] = 0,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("SidebarBackgroundBrush"),
        };
        titleBar.AddHandler(PointerPressedEvent, OnTitleBarPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        titleBar.AddHandler(DoubleTappedEvent, OnTitleBarDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var titleBarIdentity = new StackPanel
        {
            Name = "TitleBarIdentity",
            [Grid.ColumnProperty] = 0,
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nameScope.Register("TitleBarIdentity", titleBarIdentity);

        titleBarIdentity.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri(AppIconUri))),
            Width = 15,
            Height = 15,
            VerticalAlignment = VerticalAlignment.Center,
        });
        titleBarIdentity.Children.Add(new TextBlock
        {
            Text = "NorlaRix",
            FontSize = 12,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SidebarTextMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        titleBarIdentity.Children.Add(new Border
        {
            Classes = { "titlebar-sep" },
            [!Visual.IsVisibleProperty] = new Binding("HasProject"),
        });

        var titleBarProjectName = new TextBlock
        {
            Name = "TitleBarProjectName",
            [!TextBlock.TextProperty] = new Binding("Explorer.ProjectName"),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SidebarTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 260,
            [!Visual.IsVisibleProperty] = new Binding("HasProject"),
        };
        nameScope.Register("TitleBarProjectName", titleBarProjectName);
        titleBarIdentity.Children.Add(titleBarProjectName);

        var titleBarControls = new StackPanel
        {
            Name = "TitleBarControls",
            [Grid.ColumnProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nameScope.Register("TitleBarControls", titleBarControls);

        var titleBarProjectGroup = new StackPanel
        {
            Name = "TitleBarProjectGroup",
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("HasProject"),
        };
        nameScope.Register("TitleBarProjectGroup", titleBarProjectGroup);

        var branchGroup = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("Explorer.Branch.IsAvailable") { FallbackValue = false },
        };

        var branchPicker = new ComboBox
        {
            Name = "TitleBarBranchPicker",
            Classes = { "titlebar-picker" },
            [!AutomationProperties.NameProperty] = new DynamicResourceExtension("Branch_PickerLabel"),
            [!InputElement.IsEnabledProperty] = new Binding("Explorer.CanSwitchBranch") { FallbackValue = false },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Explorer.Branch.Choices"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("Explorer.Branch.SelectedChoice") { Mode = BindingMode.TwoWay },
            [!ToolTip.TipProperty] = new Binding("Explorer.BranchTooltip"),
            ItemTemplate = new FuncDataTemplate<BranchChoice>((choice, scope) => BuildBranchChoiceItem(choice, scope)),
        };
        nameScope.Register("TitleBarBranchPicker", branchPicker);
        branchGroup.Children.Add(branchPicker);

        var backToCheckoutContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        backToCheckoutContent.Children.Add(new IconControl
        {
            Value = "fa-solid fa-arrow-rotate-left",
            FontSize = 10,
            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("SidebarTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        backToCheckoutContent.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new DynamicResourceExtension("Branch_BackToCheckout"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SidebarTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        branchGroup.Children.Add(new Button
        {
            Classes = { "titlebar-action" },
            [!Button.CommandProperty] = new Binding("Explorer.BackToCheckoutCommand"),
            [!Visual.IsVisibleProperty] = new Binding("Explorer.IsViewingOtherBranch") { FallbackValue = false },
            [!AutomationProperties.NameProperty] = new DynamicResourceExtension("Branch_BackToCheckout"),
            [!ToolTip.TipProperty] = new DynamicResourceExtension("Branch_BackToCheckout_Hint"),
            Content = new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(9, 3),
                BorderThickness = new Thickness(1),
                Background = Brushes.Transparent,
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("SidebarDividerBrush"),
                Child = backToCheckoutContent,
            },
        });

        var branchNoticeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        branchNoticeContent.Children.Add(new IconControl
        {
            Value = "fa-solid fa-triangle-exclamation",
            FontSize = 10,
            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("WarningBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        branchNoticeContent.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new DynamicResourceExtension("Branch_NoticeChip"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WarningBrush"),
        });
        branchGroup.Children.Add(new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("Explorer.HasBranchNotice") { FallbackValue = false },
            [!Border.BackgroundProperty] = new DynamicResourceExtension("WarningSoftBrush"),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(9, 3),
            VerticalAlignment = VerticalAlignment.Center,
            [!ToolTip.TipProperty] = new Binding("Explorer.BranchNoticeText"),
            Child = branchNoticeContent,
        });

        branchGroup.Children.Add(new Button
        {
            Classes = { "titlebar-action" },
            [!Button.CommandProperty] = new Binding("Explorer.ShowNestedRepositoriesCommand"),
            [!Visual.IsVisibleProperty] = new Binding("Explorer.HasNestedRepositories") { FallbackValue = false },
            [!AutomationProperties.NameProperty] = new DynamicResourceExtension("Branch_Nested_Label"),
            [!ToolTip.TipProperty] = new DynamicResourceExtension("Branch_Nested_Hint"),
            Content = new IconControl
            {
                Value = "fa-solid fa-triangle-exclamation",
                FontSize = 12,
                [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("WarningBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        titleBarProjectGroup.Children.Add(branchGroup);

        var watchingContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        watchingContent.Children.Add(new IconControl
        {
            Value = "fa-solid fa-eye",
            FontSize = 10,
            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("SuccessBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        watchingContent.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new DynamicResourceExtension("Explorer_Auto"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SuccessBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        titleBarProjectGroup.Children.Add(new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("Explorer.IsWatching"),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("SuccessSoftBrush"),
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 3),
            VerticalAlignment = VerticalAlignment.Center,
            [!ToolTip.TipProperty] = new DynamicResourceExtension("Explorer_Watching"),
            Child = watchingContent,
        });

        var reindexContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        reindexContent.Children.Add(new IconControl
        {
            Value = "fa-solid fa-rotate",
            FontSize = 10,
            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("SidebarTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        reindexContent.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new DynamicResourceExtension("Action_Reindex"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SidebarTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        titleBarProjectGroup.Children.Add(new Button
        {
            Classes = { "titlebar-action" },
            [!Button.CommandProperty] = new Binding("Explorer.ReindexCommand"),
            [!InputElement.IsEnabledProperty] = new Binding("!Explorer.IsBusy"),
            [!AutomationProperties.NameProperty] = new DynamicResourceExtension("Action_Reindex"),
            [!ToolTip.TipProperty] = new DynamicResourceExtension("Action_Reindex"),
            Content = new Border
            {
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(11, 3),
                BorderThickness = new Thickness(1),
                Background = Brushes.Transparent,
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("SidebarDividerBrush"),
                Child = reindexContent,
            },
        });
        titleBarProjectGroup.Children.Add(new Border { Classes = { "titlebar-sep" } });
        titleBarControls.Children.Add(titleBarProjectGroup);

        var proBadgeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        proBadgeContent.Children.Add(new IconControl
        {
            Value = "fa-solid fa-circle-check",
            FontSize = 10,
            [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("AccentBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        proBadgeContent.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new DynamicResourceExtension("License_BadgePro"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("AccentBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var upgradeBadgeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        upgradeBadgeContent.Children.Add(new IconControl
        {
            Value = "fa-solid fa-gem",
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.Parse("#1F2937")),
            VerticalAlignment = VerticalAlignment.Center,
        });
        upgradeBadgeContent.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new DynamicResourceExtension("License_BadgeUpgrade"),
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#1F2937")),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var licenseContent = new Panel();
        licenseContent.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(11, 3),
            BorderThickness = new Thickness(1),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("AccentSoftBrush"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("AccentBrush"),
            [!Visual.IsVisibleProperty] = new Binding("IsPro"),
            Child = proBadgeContent,
        });
        licenseContent.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(11, 3),
            BorderThickness = new Thickness(0),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("GoldBrush"),
            [!Visual.IsVisibleProperty] = new Binding("ShowUpgrade"),
            Child = upgradeBadgeContent,
        });
        titleBarControls.Children.Add(new Button
        {
            Classes = { "titlebar-action" },
            VerticalAlignment = VerticalAlignment.Center,
            [!Button.CommandProperty] = new Binding("OpenLicenseCommand"),
            [!AutomationProperties.NameProperty] = new DynamicResourceExtension("Nav_License"),
            [!ToolTip.TipProperty] = new DynamicResourceExtension("Nav_License"),
            Content = licenseContent,
        });

        var titleBarGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        titleBarGrid.Children.Add(titleBarIdentity);
        titleBarGrid.Children.Add(titleBarControls);
        titleBar.Child = titleBarGrid;

        // Sidebar
        var sidebarGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto") };

        var brandPanel = new Panel
        {
            [Grid.RowProperty] = 0,
            Height = 34,
            Margin = new Thickness(0, 20),
        };
        var brandExpanded = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 11,
            Margin = new Thickness(15, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("!IsSidebarCollapsed"),
        };
        brandExpanded.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri(BrandImageUri))),
            Width = 34,
            Height = 34,
        });
        var brandText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        brandText.Children.Add(new TextBlock
        {
            Text = "Dallazo",
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SidebarTextBrush"),
        });
        brandText.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new DynamicResourceExtension("App_Subtitle"),
            FontSize = 11,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SidebarTextMutedBrush"),
        });
        brandExpanded.Children.Add(brandText);
        brandPanel.Children.Add(brandExpanded);
        brandPanel.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri(BrandImageUri))),
            Width = 34,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("IsSidebarCollapsed"),
        });
        sidebarGrid.Children.Add(brandPanel);

        var navList = new ItemsControl
        {
            Name = "NavList",
            [Grid.RowProperty] = 1,
            [!ItemsControl.ItemsSourceProperty] = new Binding("NavItems"),
            Margin = new Thickness(0, 2, 0, 0),
            ItemTemplate = new FuncDataTemplate<SidebarItemViewModel>((item, scope) => BuildNavItem(item, scope)),
        };
        nameScope.Register("NavList", navList);
        sidebarGrid.Children.Add(navList);

        var feedbackContent = new Panel { Height = 36 };
        feedbackContent.Children.Add(new IconControl
        {
            Value = "fa-solid fa-comment-dots",
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        sidebarGrid.Children.Add(new Button
        {
            [Grid.RowProperty] = 2,
            Classes = { "nav" },
            [!Button.CommandProperty] = new Binding("OpenFeedbackCommand"),
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!AutomationProperties.NameProperty] = new DynamicResourceExtension("Feedback_Title"),
            [!ToolTip.TipProperty] = new DynamicResourceExtension("Feedback_Title"),
            Content = feedbackContent,
        });

        var toggleContent = new Panel { Height = 36 };
        var hoverBackground = new Border
        {
            Name = "HoverBg",
            Background = Brushes.Transparent,
        };
        nameScope.Register("HoverBg", hoverBackground);
        toggleContent.Children.Add(hoverBackground);
        toggleContent.Children.Add(new IconControl
        {
            [!IconControl.ValueProperty] = new Binding("SidebarToggleIcon"),
            FontSize = PlainEdge,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        sidebarGrid.Children.Add(new Button
        {
            [Grid.RowProperty] = 3,
            Classes = { "nav" },
            [!Button.CommandProperty] = new Binding("ToggleSidebarCommand"),
            Margin = new Thickness(0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = toggleContent,
        });

        var statusPanel = new StackPanel
        {
            [Grid.RowProperty] = 4,
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 15),
            [!ToolTip.TipProperty] = new Binding("StatusTooltip"),
        };
        var statusDot = new Ellipse
        {
            Classes = { "statusdot" },
            VerticalAlignment = VerticalAlignment.Center,
        };
        statusDot.BindClass("online", new Binding("IsOnline"), null);
        statusPanel.Children.Add(statusDot);
        statusPanel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("StatusText"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding("!IsSidebarCollapsed"),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("SidebarTextMutedBrush"),
        });
        sidebarGrid.Children.Add(statusPanel);

        var sidebar = new Border
        {
            [Grid.ColumnProperty] = 0,
            [!Border.BackgroundProperty] = new DynamicResourceExtension("SidebarBackgroundBrush"),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("SidebarDividerBrush"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            [!Layoutable.WidthProperty] = new Binding("SidebarWidth"),
            ClipToBounds = true,
            Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = Layoutable.WidthProperty,
                    Duration = TimeSpan.FromMilliseconds(180),
                    Easing = new CubicEaseOut(),
                },
            },
            Child = sidebarGrid,
        };

        // Page area
        var pageHost = new TransitioningContentControl
        {
            [Grid.ColumnProperty] = 1,
            [!ContentControl.ContentProperty] = new Binding("CurrentPage"),
            PageTransition = new CrossFade { Duration = TimeSpan.FromMilliseconds(180) },
        };

        var body = new Grid
        {
            [Grid.RowProperty] = 1,
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };
        body.Children.Add(sidebar);
        body.Children.Add(pageHost);

        var root = new Grid { RowDefinitions = new RowDefinitions("38,*") };
        root.Children.Add(titleBar);
        root.Children.Add(body);
        Content = root;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The styles are added to the window's own Styles, so they reach every descendant that carries
    /// the matching class, including the controls created in InitializeComponent.
    /// </summary>
    private void AddStyles()
    {
        // One cursor instance is shared by the setters of the action-button style and the picker
        // style.
        var handCursor = new Cursor(StandardCursorType.Hand);

        // This removes the button's default background, border, padding and minimum size, so the
        // pill Border or badge placed in Content is the only visible chrome.
        Styles.Add(new Style(x => x.OfType<Button>().Class("titlebar-action"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(InputElement.CursorProperty, handCursor),
            },
        });

        // This targets the presenter inside the button template, which also carries background and
        // border. Without it, template-level brushes could still paint behind the pill content.
        Styles.Add(new Style(x => x.OfType<Button>().Class("titlebar-action").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
                new Setter(ContentPresenter.PaddingProperty, new Thickness(0)),
            },
        });

        // This repeats the transparency for the hover state, so hovering does not bring back a
        // presenter background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("titlebar-action").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
            },
        });

        // This does the same for the pressed state.
        Styles.Add(new Style(x => x.OfType<Button>().Class("titlebar-action").Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
            },
        });

        // The fixed height of 20 only takes effect because MinHeight is reset to 0. A corner
        // radius of 999 exceeds half the height, which renders the picker as a pill.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("titlebar-picker"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 196d),
                new Setter(Layoutable.HeightProperty, 20d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 4, 0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SidebarDividerBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SidebarTextBrush")),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(ComboBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, handCursor),
            },
        });

        // On hover, the template border named Background takes the sidebar hover brush.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("titlebar-picker").Class(":pointerover").Template().OfType<Border>().Name("Background"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SidebarItemHoverBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SidebarDividerBrush")),
            },
        });

        // The pressed state uses the same brushes as hover, so pressing shows no separate visual.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("titlebar-picker").Class(":pressed").Template().OfType<Border>().Name("Background"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SidebarItemHoverBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SidebarDividerBrush")),
            },
        });

        // The picker is disabled when Explorer.CanSwitchBranch is false, which is also its
        // fallback. In that state the text is muted, and the arrow cursor replaces the shared hand
        // cursor.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("titlebar-picker").Class(":disabled"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SidebarTextMutedBrush")),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Arrow)),
            },
        });

        // Keeps the background transparent while disabled, even if the pointer is over the picker.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("titlebar-picker").Class(":disabled").Template().OfType<Border>().Name("Background"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("SidebarDividerBrush")),
            },
        });

        // Shrinks every PathIcon in the picker template to 8 by 8 so it fits the 20-pixel-high
        // picker.
        Styles.Add(new Style(x => x.OfType<ComboBox>().Class("titlebar-picker").Template().OfType<PathIcon>())
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 8d),
                new Setter(Layoutable.WidthProperty, 8d),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SidebarTextMutedBrush")),
            },
        });

        // The separator is a 1-pixel-wide border. Its vertical margin of 9 keeps it shorter than
        // the row it sits in.
        Styles.Add(new Style(x => x.OfType<Border>().Class("titlebar-sep"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 1d),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 9)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SidebarDividerBrush")),
            },
        });

        // A drop in opacity to 0.85 is the only hover feedback these buttons get, because the
        // styles above keep their backgrounds transparent.
        Styles.Add(new Style(x => x.OfType<Button>().Class("titlebar-action").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.85),
            },
        });
    }
}

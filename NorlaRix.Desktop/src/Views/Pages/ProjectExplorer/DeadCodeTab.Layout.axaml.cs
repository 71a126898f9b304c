/*
 * Builds the Dead Code tab's layout in code: a list of dead-code rows on the left, a splitter, and
 * a detail pane whose reason, symbol and file cards bind to the selected row. The detail pane and
 * an empty hint swap visibility on whether a row is selected. The list and scroll viewer are
 * registered in a name scope so `FindControl` can locate them by name. Once loaded, the control
 * listens for the report's refresh to select a first row or scroll the detail pane back to the
 * top.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Projektanker.Icons.Avalonia;
using NorlaRix.Desktop.ViewModels;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Views.Pages.ProjectExplorer;

public partial class DeadCodeTab : UserControl
{
    /// <summary>
    /// The view model whose report is currently subscribed; `OnLoaded` compares against it to avoid
    /// attaching twice.
    /// </summary>
    private DeadCodeTabViewModel? _vm;
    private DeadCodeReportViewModel? _deadCode;
    private ScrollViewer DeadDetailScroll = null!;

    public DeadCodeTab()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A dynamic resource is used so that theme and language changes update the brushes and texts
    /// already shown.
    /// </summary>
    private static IBinding Res(string key) => new DynamicResourceExtension(key);

    private static Binding Bound(string path, IValueConverter? converter = null) => new(path) { Converter = converter };

    private void InitializeComponent()
    {
        var listPane = new Border
        {
            [Grid.ColumnProperty] = 0,
            [!Border.BackgroundProperty] = Res("SurfaceBrush"),
            [!Border.BorderBrushProperty] = Res("BorderSoftBrush"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    new Border
                    {
                        [Grid.RowProperty] = 0,
                        Padding = new Thickness(16, 12),
                        [!Border.BorderBrushProperty] = Res("BorderSoftBrush"),
                        BorderThickness = new Thickness(0, 0, 0, 1),
                        Child = new StackPanel
                        {
                            Spacing = 2,
                            Children =
                            {
                                new TextBlock { [!TextBlock.TextProperty] = Res("DeadCode_Title"), Classes = { "h3" } },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = Res("DeadCode_Subtitle"),
                                    Classes = { "muted" },
                                    FontSize = 11,
                                    TextWrapping = TextWrapping.Wrap,
                                },
                                new TextBlock
                                {
                                    [!TextBlock.TextProperty] = Bound("DeadCodeStatus"),
                                    Classes = { "muted" },
                                    FontSize = 10,
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(0, 4, 0, 0),
                                    [!IsVisibleProperty] = Bound("DeadCodeStatus", StringConverters.IsNotNullOrEmpty),
                                },
                            }
                        }
                    },
                    new ListBox
                    {
                        Name = "FilesList",
                        [Grid.RowProperty] = 1,
                        [!ListBox.ItemsSourceProperty] = Bound("DeadCodeRows"),
                        [!ListBox.SelectedItemProperty] = Bound("SelectedDeadCodeRow"),
                        Background = Brushes.Transparent,
                        ItemTemplate = new FuncDataTemplate<DeadCodeRowViewModel>((_, _) => BuildDeadCodeItem()),
                    },
                }
            }
        };

        var splitter = new GridSplitter
        {
            [Grid.ColumnProperty] = 1,
            Width = 4,
            [!GridSplitter.BackgroundProperty] = Res("BorderSoftBrush"),
            ResizeDirection = GridResizeDirection.Columns,
        };

        var emptyState = new StackPanel
        {
            [!IsVisibleProperty] = Bound("SelectedDeadCodeRow", ObjectConverters.IsNull),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10,
            Children =
            {
                new Icon
                {
                    Value = "fa-solid fa-ghost",
                    FontSize = 32,
                    [!Icon.ForegroundProperty] = Res("TextMutedBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = Res("DeadCode_SelectHint"),
                    Classes = { "muted" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            }
        };

        DeadDetailScroll = new ScrollViewer
        {
            Name = "DeadDetailScroll",
            [!IsVisibleProperty] = Bound("SelectedDeadCodeRow", ObjectConverters.IsNotNull),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };

        var reasonCard = new Border
        {
            [!DataContextProperty] = Bound("SelectedDeadCodeRow"),
            [!Border.BackgroundProperty] = Bound("SeverityBackground"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 16),
            [!Border.BorderBrushProperty] = Bound("SeverityBrush"),
            BorderThickness = new Thickness(1),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    new Border
                    {
                        [Grid.ColumnProperty] = 0,
                        Width = 4,
                        CornerRadius = new CornerRadius(2),
                        [!Border.BackgroundProperty] = Bound("SeverityBrush"),
                        Margin = new Thickness(0, 2, 16, 2),
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Spacing = 8,
                        Children =
                        {
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 9,
                                Children =
                                {
                                    new Icon
                                    {
                                        Value = "fa-solid fa-triangle-exclamation",
                                        FontSize = 13,
                                        [!Icon.ForegroundProperty] = Bound("SeverityBrush"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = Res("DeadCode_Why"),
                                        FontSize = 12,
                                        FontWeight = FontWeight.SemiBold,
                                        [!TextBlock.ForegroundProperty] = Bound("SeverityBrush"),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    new Border
                                    {
                                        [!Border.BackgroundProperty] = Bound("SeverityBrush"),
                                        CornerRadius = new CornerRadius(4),
                                        Padding = new Thickness(6, 1),
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Child = new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = Bound("SeverityLabel"),
                                            FontSize = 9,
                                            FontWeight = FontWeight.Bold,
                                            Classes = { "mono" },
                                            Foreground = Brushes.White,
                                        }
                                    },
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = Bound("Reason"),
                                FontSize = 14,
                                [!TextBlock.ForegroundProperty] = Res("TextPrimaryBrush"),
                                TextWrapping = TextWrapping.Wrap,
                            },
                        }
                    },
                }
            }
        };

        var symbolCard = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0),
            [!DataContextProperty] = Bound("SelectedDeadCodeRow"),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = Bound("Name"),
                                Classes = { "h3" },
                                VerticalAlignment = VerticalAlignment.Center,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = Bound("KindLabel"),
                                Classes = { "muted" },
                                FontSize = 11,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                        }
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = Bound("Location"),
                        Classes = { "mono", "muted" },
                        FontSize = 11.5,
                    },
                    new Border
                    {
                        [!Border.BackgroundProperty] = Res("CodeBackgroundBrush"),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(10, 7),
                        [!IsVisibleProperty] = Bound("HasSignature"),
                        Child = new TextBlock
                        {
                            [!TextBlock.TextProperty] = Bound("Signature"),
                            Classes = { "mono" },
                            FontSize = 11.5,
                            [!TextBlock.ForegroundProperty] = Res("TextSecondaryBrush"),
                            TextWrapping = TextWrapping.Wrap,
                        }
                    },
                }
            }
        };

        var fileCard = new Border
        {
            Classes = { "card" },
            Margin = new Thickness(0),
            [!DataContextProperty] = Bound("DeadCodeFile"),
            [!IsVisibleProperty] = new Binding("DataContext.DeadCodeFile")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                Converter = ObjectConverters.IsNotNull,
            },
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            new Icon
                            {
                                [!Icon.ValueProperty] = Bound("Icon"),
                                [!Icon.ForegroundProperty] = Bound("IconBrush"),
                                FontSize = 16,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new StackPanel
                            {
                                Spacing = 3,
                                VerticalAlignment = VerticalAlignment.Center,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = Bound("FileName"),
                                        FontWeight = FontWeight.SemiBold,
                                        FontSize = 14,
                                        [!TextBlock.ForegroundProperty] = Res("TextPrimaryBrush"),
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = Bound("RelativePath"),
                                        Classes = { "mono", "muted" },
                                        FontSize = 11,
                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                    },
                                }
                            },
                        }
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = Bound("Metrics"),
                        ItemsPanel = new FuncTemplate<Panel?>(PivotsTab.BuildMetricTilesPanel),
                        ItemTemplate = new FuncDataTemplate<MetricTileViewModel>((_, _) => PivotsTab.BuildMetricTile()),
                    },
                    new Border
                    {
                        Classes = { "divider" },
                        [!IsVisibleProperty] = Bound("HasGit"),
                    },
                    new StackPanel
                    {
                        Spacing = 10,
                        [!IsVisibleProperty] = Bound("HasGit"),
                        Children =
                        {
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new Icon
                                    {
                                        Value = "fa-brands fa-git-alt",
                                        FontSize = 12,
                                        Foreground = new ImmutableSolidColorBrush(0xFFF14E32),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = Res("Overview_Git"),
                                        Classes = { "section" },
                                        Margin = new Thickness(0),
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = Bound("GitSummary"),
                                        Classes = { "mono", "muted" },
                                        FontSize = 10.5,
                                        VerticalAlignment = VerticalAlignment.Center,
                                    },
                                }
                            },
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("*,10,*"),
                                Children =
                                {
                                    new Border
                                    {
                                        [Grid.ColumnProperty] = 0,
                                        Classes = { "metric" },
                                        Margin = new Thickness(0),
                                        [!IsVisibleProperty] = Bound("HasFirstAdded"),
                                        Child = new StackPanel
                                        {
                                            Spacing = 1,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = Bound("FirstAddedDate"),
                                                    FontSize = 12.5,
                                                    [!TextBlock.ForegroundProperty] = Res("TextPrimaryBrush"),
                                                    [!ToolTip.TipProperty] = Bound("FirstAddedTooltip"),
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = Res("Panel_FirstAdded"),
                                                    Classes = { "muted" },
                                                    FontSize = 10,
                                                },
                                            }
                                        }
                                    },
                                    new Border
                                    {
                                        [Grid.ColumnProperty] = 2,
                                        Classes = { "metric" },
                                        Margin = new Thickness(0),
                                        Child = new StackPanel
                                        {
                                            Spacing = 1,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = Bound("LastTouchedDate"),
                                                    FontSize = 12.5,
                                                    [!TextBlock.ForegroundProperty] = Res("TextPrimaryBrush"),
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = Res("Panel_LastTouched"),
                                                    Classes = { "muted" },
                                                    FontSize = 10,
                                                },
                                            }
                                        }
                                    },
                                }
                            },
                            new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                Children =
                                {
                                    new Border
                                    {
                                        [Grid.ColumnProperty] = 0,
                                        Width = 30,
                                        Height = 30,
                                        CornerRadius = new CornerRadius(15),
                                        [!Border.BackgroundProperty] = Res("AccentSoftBrush"),
                                        VerticalAlignment = VerticalAlignment.Top,
                                        Child = new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = Bound("AuthorInitials"),
                                            [!TextBlock.ForegroundProperty] = Res("AccentBrush"),
                                            FontWeight = FontWeight.SemiBold,
                                            HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center,
                                        }
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Margin = new Thickness(10, 0, 0, 0),
                                        Spacing = 2,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = Bound("LastAuthor"),
                                                [!TextBlock.ForegroundProperty] = Res("TextPrimaryBrush"),
                                                FontSize = 12.5,
                                                TextTrimming = TextTrimming.CharacterEllipsis,
                                            },
                                            new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 6,
                                                Children =
                                                {
                                                    new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = Bound("LastCommitSummary"),
                                                        Classes = { "muted" },
                                                        FontSize = 10.5,
                                                    },
                                                    new TextBlock { Text = "·", Classes = { "muted" }, FontSize = 10.5 },
                                                    new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = Bound("LastTouchedDate"),
                                                        Classes = { "muted" },
                                                        FontSize = 10.5,
                                                    },
                                                }
                                            },
                                        }
                                    },
                                }
                            },
                        }
                    },
                }
            }
        };

        DeadDetailScroll.Content = new Border
        {
            [!Layoutable.WidthProperty] = new Binding("Viewport.Width") { Source = DeadDetailScroll },
            Padding = new Thickness(24, 20),
            Child = new StackPanel
            {
                Spacing = 18,
                Children = { reasonCard, symbolCard, fileCard }
            }
        };

        var root = new Grid
        {
            [!Panel.BackgroundProperty] = Res("AppBackgroundBrush"),
            ColumnDefinitions =
            {
                new ColumnDefinition(380, GridUnitType.Pixel) { MinWidth = 240 },
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 380 },
            },
            Children =
            {
                listPane,
                splitter,
                new Panel
                {
                    [Grid.ColumnProperty] = 2,
                    Children = { emptyState, DeadDetailScroll }
                },
            }
        };

        Content = root;

        var scope = new NameScope();
        scope.Register("DeadDetailScroll", DeadDetailScroll);
        scope.Register("FilesList", ((Grid)listPane.Child!).Children[1]);
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // The same view model as last time means its handler is still attached, so the control is
        // not subscribed again.
        if (DataContext is DeadCodeTabViewModel vm && ReferenceEquals(vm, _vm)) return;
        // Drop the handler on the previous report before switching, so an old report no longer
        // calls into this control.
        Unsubscribe();
        _vm = DataContext as DeadCodeTabViewModel;
        _deadCode = _vm?.DeadCode;
        Subscribe();
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Unsubscribe on unload so the report view model stops calling into and holding on to this
        // control.
        Unsubscribe();
        base.OnUnloaded(e);
    }

    private void Subscribe()
    {
        if (_deadCode != null) _deadCode.DataRefreshed += OnDataRefreshed;
    }

    private void Unsubscribe()
    {
        if (_deadCode != null) _deadCode.DataRefreshed -= OnDataRefreshed;
    }

    private void OnDataRefreshed()
    {
        // This lookup works only because the list was registered under this name in
        // `InitializeComponent`.
        var list = this.FindControl<ListBox>("FilesList");
        if (list == null) return;
        // When files arrived and nothing is selected, select the first one and return early; it is
        // posted, as the list takes the new rows only after this event. Otherwise the current
        // detail view is scrolled back to the top.
        if (_deadCode?.Files.Count > 0 && list.SelectedIndex < 0)
        {
            Dispatcher.UIThread.Post(() => list.SelectedIndex = 0);
            return;
        }

        DeadDetailScroll?.ScrollToHome();
    }
}

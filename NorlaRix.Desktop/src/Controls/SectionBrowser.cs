using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using NorlaRix.Desktop.ViewModels.Pages;
using Projektanker.Icons.Avalonia;

using static NorlaRix.Desktop.Views.ViewParts;

namespace NorlaRix.Desktop.Controls;

/// <summary>
/// The body of a sectioned Files sub-tab (its DataContext a <see cref="SectionedTabViewModel"/>):
/// the heading, one card per section, the chosen section's rows a page at a time, and a footnote.
/// Says so when there is nothing to show, or when a search matches nothing.
/// </summary>
public sealed class SectionBrowser : UserControl
{
    public static readonly StyledProperty<object?> HeadingProperty =
        AvaloniaProperty.Register<SectionBrowser, object?>(nameof(Heading));

    public static readonly StyledProperty<object?> FootnoteProperty =
        AvaloniaProperty.Register<SectionBrowser, object?>(nameof(Footnote));

    public static readonly StyledProperty<IDataTemplate?> RowTemplateProperty =
        AvaloniaProperty.Register<SectionBrowser, IDataTemplate?>(nameof(RowTemplate));

    public static readonly StyledProperty<string?> EmptyIconProperty =
        AvaloniaProperty.Register<SectionBrowser, string?>(nameof(EmptyIcon));

    public static readonly StyledProperty<string?> EmptyTextProperty =
        AvaloniaProperty.Register<SectionBrowser, string?>(nameof(EmptyText));

    protected override Type StyleKeyOverride => typeof(UserControl);

    public SectionBrowser()
    {
        var body = new StackPanel { Margin = new Thickness(24, 16, 24, 24), Spacing = 14 };

        body.Children.Add(Visible(new ContentControl { [!ContentProperty] = this[!HeadingProperty] }, "IsHeaderVisible"));

        var emptyIcon = new Icon { FontSize = 22, [!Icon.ValueProperty] = this[!EmptyIconProperty] };
        var empty = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 30),
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { emptyIcon, new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, [!TextBlock.TextProperty] = this[!EmptyTextProperty] } },
        };
        empty.Bind(IsVisibleProperty, new MultiBinding
        {
            Converter = Avalonia.Data.Converters.BoolConverters.And,
            Bindings = { new Binding("!HasSections"), new Binding("!IsLoading") },
        });
        body.Children.Add(empty);

        body.Children.Add(Visible(Text("Files_NoMatches", "muted"), "HasNoMatch"));

        var cards = new ListBox
        {
            Background = Brushes.Transparent,
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<PagedSectionViewModel>((_, _) =>
            {
                var icon = new Icon { FontSize = 13, [!Icon.ValueProperty] = new Binding("Icon"), [!ForegroundProperty] = new Binding("Accent") };
                var count = new TextBlock { Classes = { "mono", "muted" }, FontSize = 11, [!TextBlock.TextProperty] = new Binding("MatchText") };
                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { icon, new TextBlock { FontSize = 12.5, [!TextBlock.TextProperty] = new Binding("Title") }, count },
                    [!ToolTip.TipProperty] = new Binding("Subtitle"),
                };
            }),
        };
        cards.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sections"));
        cards.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSection") { Mode = BindingMode.TwoWay });
        body.Children.Add(cards);

        var section = new StackPanel { Spacing = 8 };
        section.Bind(IsVisibleProperty, new Binding("SelectedSection") { Converter = Avalonia.Data.Converters.ObjectConverters.IsNotNull });
        section.Children.Add(new TextBlock { Classes = { "h3" }, [!TextBlock.TextProperty] = new Binding("SelectedSection.Title") });
        section.Children.Add(new TextBlock { Classes = { "muted" }, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding("SelectedSection.Subtitle") });
        var noneHere = Text("Files_NoMatchesHere", "muted");
        noneHere.Bind(IsVisibleProperty, new MultiBinding
        {
            Converter = Avalonia.Data.Converters.BoolConverters.And,
            Bindings = { new Binding("SelectedSection.IsFiltered"), new Binding("!SelectedSection.HasMatches"), new Binding("!HasNoMatch") },
        });
        section.Children.Add(noneHere);

        var rows = new ItemsControl { [!ItemsControl.ItemTemplateProperty] = this[!RowTemplateProperty] };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("SelectedSection.VisibleRows"));
        section.Children.Add(rows);

        var pager = Visible(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }, "SelectedSection.ShowPager");
        pager.Children.Add(PagerButton("fa-solid fa-chevron-left", "SelectedSection.PrevPageCommand", "SelectedSection.CanPrev", "Files_Page_Prev"));
        pager.Children.Add(new TextBlock { Classes = { "mono", "muted" }, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new Binding("SelectedSection.RangeLabel") });
        pager.Children.Add(PagerButton("fa-solid fa-chevron-right", "SelectedSection.NextPageCommand", "SelectedSection.CanNext", "Files_Page_Next"));
        pager.Children.Add(new TextBlock { Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new DynamicResourceExtension("Files_Page_Show") });
        var size = new ComboBox { [!ItemsControl.ItemsSourceProperty] = new Binding("SelectedSection.PageSizes") };
        size.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedSection.SelectedPageSize") { Mode = BindingMode.TwoWay });
        size.Bind(ToolTip.TipProperty, new DynamicResourceExtension("Files_Page_ShowHint"));
        pager.Children.Add(size);
        pager.Children.Add(new TextBlock { Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center, [!TextBlock.TextProperty] = new DynamicResourceExtension("Files_Page_PerPage") });
        section.Children.Add(pager);
        body.Children.Add(section);

        body.Children.Add(new ContentControl { [!ContentProperty] = this[!FootnoteProperty] });
        Content = new ScrollViewer { Content = body };
    }

    public object? Heading { get => GetValue(HeadingProperty); set => SetValue(HeadingProperty, value); }

    public object? Footnote { get => GetValue(FootnoteProperty); set => SetValue(FootnoteProperty, value); }

    public IDataTemplate? RowTemplate { get => GetValue(RowTemplateProperty); set => SetValue(RowTemplateProperty, value); }

    public string? EmptyIcon { get => GetValue(EmptyIconProperty); set => SetValue(EmptyIconProperty, value); }

    public string? EmptyText { get => GetValue(EmptyTextProperty); set => SetValue(EmptyTextProperty, value); }

    private static Button PagerButton(string icon, string command, string enabledWhen, string tipKey)
    {
        var button = new Button { Classes = { "icon" }, Content = new Icon { Value = icon, FontSize = 11 }, [!Button.CommandProperty] = new Binding(command) };
        button.Bind(IsEnabledProperty, new Binding(enabledWhen));
        button.Bind(ToolTip.TipProperty, new DynamicResourceExtension(tipKey));
        return button;
    }
}

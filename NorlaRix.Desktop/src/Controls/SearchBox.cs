using System.Collections;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Controls;

/// <summary>
/// A search field with a clear button and a drop-down of suggestions; picking one runs
/// <see cref="SuggestionCommand"/> with it. The suggestions show their Name and RelativePath.
/// </summary>
public sealed class SearchBox : UserControl
{
    public static readonly StyledProperty<string?> QueryProperty =
        AvaloniaProperty.Register<SearchBox, string?>(nameof(Query), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<string?> WatermarkProperty =
        AvaloniaProperty.Register<SearchBox, string?>(nameof(Watermark));

    public static readonly StyledProperty<IEnumerable?> SuggestionsProperty =
        AvaloniaProperty.Register<SearchBox, IEnumerable?>(nameof(Suggestions));

    public static readonly StyledProperty<bool> SuggestionsOpenProperty =
        AvaloniaProperty.Register<SearchBox, bool>(nameof(SuggestionsOpen), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<ICommand?> SuggestionCommandProperty =
        AvaloniaProperty.Register<SearchBox, ICommand?>(nameof(SuggestionCommand));

    public static readonly StyledProperty<ICommand?> ClearCommandProperty =
        AvaloniaProperty.Register<SearchBox, ICommand?>(nameof(ClearCommand));

    protected override Type StyleKeyOverride => typeof(UserControl);

    public SearchBox()
    {
        var field = new TextBox { InnerLeftContent = new Icon { Value = "fa-solid fa-magnifying-glass", FontSize = 11, Margin = new Thickness(8, 0, 0, 0) } };
        field.Bind(TextBox.TextProperty, new Binding(nameof(Query)) { Source = this, Mode = BindingMode.TwoWay });
        field.Bind(TextBox.WatermarkProperty, new Binding(nameof(Watermark)) { Source = this });

        var clear = new Button { Classes = { "icon" }, Content = new Icon { Value = "fa-solid fa-xmark", FontSize = 11 }, VerticalAlignment = VerticalAlignment.Center };
        clear.Bind(Button.CommandProperty, new Binding(nameof(ClearCommand)) { Source = this });
        clear.Bind(IsVisibleProperty, new Binding(nameof(Query)) { Source = this, Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
        clear.Bind(ToolTip.TipProperty, clear.GetResourceObservable("Files_Search_Clear"));
        field.InnerRightContent = clear;

        var list = new ListBox
        {
            MaxHeight = 320,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => new StackPanel
            {
                Children =
                {
                    new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") },
                    new TextBlock { Classes = { "muted" }, FontSize = 10.5, [!TextBlock.TextProperty] = new Binding("RelativePath") },
                },
            }),
        };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(Suggestions)) { Source = this });
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is not { } hit) return;
            list.SelectedItem = null;
            if (SuggestionCommand?.CanExecute(hit) == true) SuggestionCommand.Execute(hit);
        };

        var popup = new Popup
        {
            PlacementTarget = field,
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true,
            Child = new Border { Classes = { "card" }, Padding = new Thickness(4), Child = list },
        };
        popup.Bind(Popup.IsOpenProperty, new Binding(nameof(SuggestionsOpen)) { Source = this, Mode = BindingMode.TwoWay });
        popup.Bind(MinWidthProperty, new Binding(nameof(Bounds) + ".Width") { Source = field });

        Content = new Panel { Children = { field, popup } };
    }

    public string? Query { get => GetValue(QueryProperty); set => SetValue(QueryProperty, value); }

    public string? Watermark { get => GetValue(WatermarkProperty); set => SetValue(WatermarkProperty, value); }

    public IEnumerable? Suggestions { get => GetValue(SuggestionsProperty); set => SetValue(SuggestionsProperty, value); }

    public bool SuggestionsOpen { get => GetValue(SuggestionsOpenProperty); set => SetValue(SuggestionsOpenProperty, value); }

    public ICommand? SuggestionCommand { get => GetValue(SuggestionCommandProperty); set => SetValue(SuggestionCommandProperty, value); }

    public ICommand? ClearCommand { get => GetValue(ClearCommandProperty); set => SetValue(ClearCommandProperty, value); }
}

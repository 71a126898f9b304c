using Avalonia.Controls;
using Avalonia.Data;

namespace NorlaRix.Desktop.Controls;

/// <summary>Chooses how a diagram places its boxes; its DataContext holds the chosen LayoutMode.</summary>
public sealed class LayoutMenuControl : UserControl
{
    protected override Type StyleKeyOverride => typeof(UserControl);

    public LayoutMenuControl()
    {
        var choice = new ComboBox { ItemsSource = Enum.GetValues<RelationshipLayout>(), FontSize = 11 };
        choice.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("LayoutMode") { Mode = BindingMode.TwoWay });
        Content = choice;
    }
}

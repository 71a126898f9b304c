/*
 * Code-behind for the license page. When the data context becomes a LicenseViewModel, it listens
 * for the view model's clear request and message changes to empty the key input and scroll each
 * viewer to its end. It also supplies a template that draws each feature as a check chip beside
 * wrapping text.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using NorlaRix.Desktop.ViewModels.Pages;
using Projektanker.Icons.Avalonia;

namespace NorlaRix.Desktop.Views.Pages;

public partial class LicenseView : UserControl
{
    /// <summary>
    /// A static field, so one template instance serves every view. The factory ignores the item and
    /// namespace arguments, so every row is built the same way.
    /// </summary>
    private static readonly IDataTemplate FeatureRowTemplate =
        new FuncDataTemplate<object>((_, _) => BuildFeatureRow());

    public LicenseView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => WireVmEvents();
        Unloaded += (_, _) => UnwireVmEvents();
    }

    private void WireVmEvents()
    {
        // Any other data context, including null, is left without handlers.
        if (DataContext is not LicenseViewModel vm) return;
        vm.ClearInfoRequested += () =>
        {
            ActInput.Text = "";
            KeyScrollViewer.ScrollToEnd();
        };
        // Every kind of change to the message list, whether an add, a removal or a reset, scrolls
        // to the bottom so the latest messages stay in view.
        vm.Messages.CollectionChanged += (_, _) =>
            MessagesScrollViewer.ScrollToEnd();
    }

    private void UnwireVmEvents()
    {
        if (DataContext is LicenseViewModel vm)
            vm.ClearInfoRequested -= () => { };
    }

    private static Control BuildFeatureRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        row.Classes.Add("feature-row");

        var chip = new Border
        {
            Child = new Icon { Value = "fa-solid fa-check" }
        };
        chip.Classes.Add("plan-chip");
        chip.Classes.Add("paid");
        // The Auto column sizes to the chip, and the star column gives the text the remaining
        // width to wrap in.
        Grid.SetColumn(chip, 0);
        row.Children.Add(chip);

        var text = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(text, 1);
        // A Binding with no path binds to the data context itself, so the text shows the whole
        // feature item the template is applied to.
        text.Bind(TextBlock.TextProperty, new Binding());
        row.Children.Add(text);

        return row;
    }
}

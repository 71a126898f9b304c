using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using NorlaRix.Desktop.ViewModels.Pages;

namespace NorlaRix.Desktop.Controls;

/// <summary>A route or name drawn piece by piece: parameters in the accent colour, the emphasised piece in bold.</summary>
public sealed class PathSegmentsView : ItemsControl
{
    protected override Type StyleKeyOverride => typeof(ItemsControl);

    public PathSegmentsView()
    {
        ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });
        ItemTemplate = new FuncDataTemplate<ViewModels.Pages.PathSegment>((segment, _) =>
        {
            var text = new TextBlock { Text = segment.Text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            text.Classes.Add("mono");
            if (segment.IsEmphasis) text.FontWeight = FontWeight.SemiBold;
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(segment.IsParam ? "AccentBrush" : "TextPrimaryBrush"));
            return text;
        });
    }
}

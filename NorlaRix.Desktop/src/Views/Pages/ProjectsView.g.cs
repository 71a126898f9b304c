using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace NorlaRix.Desktop.Views.Pages
{
    public partial class ProjectsView : UserControl
    {
        private partial class Templates
        {
            public static object BuildFrameworksPanel(IServiceProvider serviceProvider)
            {
                return new WrapPanel();
            }

            public static object BuildFrameworkTag(IServiceProvider serviceProvider)
            {
                var tag = new Border();
                tag.Classes.Add("tag");
                tag.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceMutedBrush"));
                tag.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("BorderSoftBrush"));
                tag.BorderThickness = new Thickness(1, 1, 1, 1);

                var text = new TextBlock();
                tag.Child = text;
                text.Bind(TextBlock.TextProperty, new Binding());
                text.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextSecondaryBrush"));

                return tag;
            }
        }
    }
}
